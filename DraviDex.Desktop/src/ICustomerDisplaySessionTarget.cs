/*
 * The window CustomerDisplaySession opens, activates and closes; CustomerDisplayWindow is the
 * program's one, and Window already supplies every member.
 */
using System;

namespace DraviDex.Desktop
{
    public interface ICustomerDisplaySessionTarget
    {
        bool IsVisible { get; }

        event EventHandler Closed;

        bool Activate();

        void Show();

        void Close();
    }
}
