/*
 * Owns at most one customer-facing display window created on demand by a factory, creating a new
 * one when the old one is gone and raising StateChanged whenever it opens or closes. The Closed
 * handler clears the reference when the window closes by itself, while Close detaches that handler
 * first so each transition raises the event once.
 */
using System;

namespace DraviDex.Desktop;

public sealed class CustomerDisplaySession : IDisposable
{
    private readonly Func<ICustomerDisplaySessionTarget> _factory;
    private ICustomerDisplaySessionTarget? _target;
    private bool _disposed;

    public CustomerDisplaySession(Func<ICustomerDisplaySessionTarget> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public event EventHandler? StateChanged;

    public bool IsOpen => !_disposed && _target != null && _target.IsVisible;

    public void Open()
    {
        ThrowIfDisposed();
        if (IsOpen)
        {
            _target!.Activate();
            return;
        }

        // A target that exists but is no longer visible is closed and replaced by a fresh one from
        // the factory.
        if (_target != null) Close();
        var target = _factory();
        if (target == null) throw new InvalidOperationException("Customer display factory returned null.");

        _target = target;
        target.Closed += OnTargetClosed;
        try
        {
            target.Show();
        }
        catch
        {
            target.Closed -= OnTargetClosed;
            _target = null;
            target.Close();
            throw;
        }
        OnStateChanged();
    }

    public void Close()
    {
        var target = _target;
        if (target == null) return;
        _target = null;
        target.Closed -= OnTargetClosed;
        target.Close();
        OnStateChanged();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; once disposed, Open throws and IsOpen is false.
        if (_disposed) return;
        _disposed = true;
        Close();
    }

    private void OnTargetClosed(object? sender, EventArgs e)
    {
        // Ignores Closed from a target that has already been replaced.
        if (!ReferenceEquals(sender, _target)) return;
        _target!.Closed -= OnTargetClosed;
        _target = null;
        OnStateChanged();
    }

    private void OnStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CustomerDisplaySession));
    }
}
