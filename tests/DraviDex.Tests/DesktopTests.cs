/*
 * Tests of the start-up and login flow. A logged-in Till is restarted by building a second
 * DesktopComposition over the same base URI, update manifest and data directory, which shows what
 * survives the restart on disk. The second test resumes the saved session, sells through it and
 * then logs out, which must end any later resume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Api;
using DraviDex.Desktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraviDex.Tests
{
    public class StartAndLoginTests
    {
        [Fact]
        public async Task LoginSavesTheIdentityWhichTheNextStartRestores()
        {
            using (var till = new Till())
            {
                Assert.Equal("Ann", till.Cashier.EmployeeDisplayName);
                var restarted = new DesktopComposition(till.Backend.Server.BaseUri, till.Composition.UpdateManifestUri, till.DataDirectory, till.DataDirectory);
                restarted.Initialize();
                LoginSession login = null;
                var viewModel = restarted.CreateLoginViewModel(null, s => login = s);
                // The restart opens at the credentials step, prefilled with the merchant and phone
                // saved by the earlier login.
                Assert.True(viewModel.IsCredentialsStep);
                Assert.Equal(Backend.Merchant, viewModel.MerchantId);
                Assert.Equal(Backend.CashierPhone, viewModel.Phone);
                // A wrong password leaves the callback unset and shows an error.
                await Till.LogIn(viewModel, Backend.CashierPhone, "wrong");
                Assert.Null(login);
                Assert.NotEmpty(viewModel.ErrorText);
                await Till.LogIn(viewModel, Backend.BossPhone, Backend.BossPassword);
                Assert.True(login.IsBoss);
                // A successful login saves its access token to the session store for the next
                // start.
                Assert.Equal(login.AccessToken, restarted.SessionStore.Load().AccessToken);
            }
        }

        [Fact]
        public async Task TheNextStartResumesTheSavedSessionUntilLogout()
        {
            using (var till = new Till())
            {
                // Each call builds and initializes a fresh composition over the same data
                // directory, just as a new program start would.
                DesktopComposition Restart()
                {
                    var composition = new DesktopComposition(till.Backend.Server.BaseUri, till.Composition.UpdateManifestUri, till.DataDirectory, till.DataDirectory);
                    composition.Initialize();
                    return composition;
                }
                bool loggedOut = false;
                // The stand-in restarts too: the token the program saved stays valid.
                till.Backend.Server.Dispose();
                using (DraviDex.StandInServer.StandInServer.Start(till.Backend.Server.Port))
                using (var restarted = Restart())
                using (var session = restarted.StartSession(restarted.ResumeSavedSession(), () => loggedOut = true))
                {
                    Assert.Equal(Backend.Merchant, session.Session.MerchantId);
                    Assert.Equal(till.Session.Session.EmployeeId, session.Session.EmployeeId);
                    await session.ViewModel.SyncProductsAsync();
                    session.ViewModel.AddCachedGoods(session.Goods.GetById(Backend.Merchant, "g1"));
                    // After syncing products the resumed session can complete a cash sale, shown
                    // by the success prefix in the status text.
                    await session.ViewModel.CheckoutCashAsync(2m, 0m);
                    Assert.StartsWith("收款成功", session.ViewModel.StatusText);
                    session.Logout();
                }
                Assert.True(loggedOut);
                // Logging out clears the saved session, so the next start has nothing to resume.
                using (var next = Restart()) Assert.Null(next.ResumeSavedSession());
            }
        }
    }
}
