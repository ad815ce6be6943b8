/*
 * Exercises the desktop program's start-up pieces: the environment check and single-instance
 * guard, the saved interface language and its embedded Uyghur texts, the merchant profile and
 * subscription badge, and test mode, which only the owner may switch. The store and test-mode
 * tests build a Till, which wires DesktopComposition against its own StandInServer and logs in.
 * Each test therefore runs against its own server and data folder, and both are disposed when its
 * using block ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DraviDex.Core.Platform;
using DraviDex.Desktop;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DraviDex.Tests
{
    /// <summary>The start's environment check and guard, the language, store info, test mode and payment voice.</summary>
    public class StartTests
    {
        [Fact]
        public void EnvironmentCheckReportsAFailingMachineAndTheGuardAdmitsOneInstance()
        {
            // The view model takes a factory rather than a finished result. This one is given a
            // version and flags for which the test expects IsReady to be false and an issue line
            // in IssuesText.
            var check = new StartupViewModel(() => PlatformDiagnostics.Evaluate(new Version(6, 1, 7600), false, 0, true));
            string changed = null;
            // Only the last raised property name is kept, so the assertion below checks the final
            // notification Refresh raises.
            check.PropertyChanged += (_, e) => changed = e.PropertyName;
            check.Refresh();
            Assert.False(check.IsReady);
            Assert.Equal(string.Empty, changed);
            Assert.Contains("• Windows 7 SP1 is required.", check.IssuesText);
            // Even when the check itself throws, the view model must report not ready instead of
            // letting the exception reach the test.
            Assert.False(new StartupViewModel(() => throw new InvalidOperationException("boom")).IsReady);

            // A new GUID in the name keeps this guard from colliding with a running program or
            // with another test.
            string name = "DraviDexTest-" + Guid.NewGuid().ToString("N");
            Assert.True(SingleInstanceGuard.TryAcquire(name, out var first));
            // While the first holder is alive, a second acquire fails and yields null. Disposing
            // the first releases the name, so the third acquire succeeds.
            Assert.False(SingleInstanceGuard.TryAcquire(name, out var second));
            Assert.Null(second);
            first.Dispose();
            Assert.True(SingleInstanceGuard.TryAcquire(name, out var third));
            third.Dispose();
        }

        [Fact]
        public void TheLanguageIsRestoredAndTheUyghurTextsShipWithTheProgram()
        {
            // The fresh folder has no saved file yet, and Load is expected to fall back to Chinese
            // in that case.
            var store = new UiLanguageStore(Path.Combine(TestSupport.NewFolder(), "ui-language.txt"));
            Assert.Equal(UiLanguage.Chinese, store.Load());
            store.Save(UiLanguage.Uyghur);
            Assert.Equal(UiLanguage.Uyghur, store.Load());
            // UiLocalizationService is WPF-bound; the texts it loads are read here under the name it reads them by.
            using (var resource = typeof(UiLanguageStore).Assembly.GetManifestResourceStream("DraviDex.Desktop.Localization.zh-ug.json"))
            using (var reader = new StreamReader(resource))
            {
                // The keys are the interface's Chinese texts. A placeholder such as {message} must
                // survive in the translation so the formatted error still carries its message.
                var texts = JObject.Parse(reader.ReadToEnd());
                Assert.Equal("كىرىش", (string)texts["登录"]);
                Assert.Contains("{message}", (string)texts["登录失败：{message}"]);
                // JObject's indexer returns null for a missing key, so NotNull fails on any listed
                // text absent from the resource.
                Assert.All(new[] { "商户号", "手机号", "密码", "收银", "设备", "结账", "现金收款", "微信收款", "版本更新", "整单调整", "交班汇总" }, key => Assert.NotNull(texts[key]));
            }
        }

        [Fact]
        public async Task StoreInfoIsRefreshedStoredPerMerchantAndTheSubscriptionShown()
        {
            using (var till = new Till())
            {
                // The badge and paid-until date are checked straight after login, before any
                // profile refresh.
                Assert.Equal("收银台 1 · 标准版", till.Cashier.Subscription.DisplayBadge);
                Assert.Equal(new DateTime(2027, 12, 31), till.Cashier.Subscription.PaidUntil);
                await till.Cashier.RefreshMerchantProfileAsync();
                Assert.Equal("0991-1234567", till.Cashier.CompanyPhone);
                Assert.Equal("新华路 1 号", till.Cashier.CompanyAddress);
                // The refreshed profile is also persisted per merchant, so the same store returns
                // null for a merchant that was never loaded.
                Assert.Equal("新华路 1 号", till.Session.ProfileStore.Load(Backend.Merchant).Address);
                Assert.Null(till.Session.ProfileStore.Load("M9999"));
            }
        }

        [Fact]
        public async Task TestModeIsSwitchedByTheOwnerAndKeepsItsOwnData()
        {
            using (var owner = new Till(boss: true))
            {
                // SetEnabledAsync returns whether the switch took effect; an owner login is
                // expected to succeed.
                Assert.True(await owner.Session.TestMode.SetEnabledAsync(true, default));
                Assert.True(owner.Session.TestMode.Status.Active);
                await owner.Cashier.SyncProductsAsync();
                owner.Cashier.AddCachedGoods(owner.Session.Goods.GetById(Backend.Merchant, "g4"));
                await owner.Cashier.CheckoutCashAsync(5m, 0m);
                // After a test-mode cash sale the shift counts one order. Once test mode is off,
                // the shift reads zero orders again, which shows test data is kept apart.
                Assert.Equal(60m, owner.Session.Goods.GetById(Backend.Merchant, "g4").Stock);
                Assert.Equal(1, (await owner.Session.LoadShift()).OrderCount);
                Assert.True(await owner.Session.TestMode.SetEnabledAsync(false, default));
                Assert.Equal(0, (await owner.Session.LoadShift()).OrderCount);

                // A cashier till shares the owner's Backend. It must see test mode as not
                // manageable, and its enable request must be refused.
                using (var cashier = new Till(backend: owner.Backend))
                {
                    Assert.False(cashier.Session.TestMode.CanManage);
                    Assert.False(await cashier.Session.TestMode.SetEnabledAsync(true, default));
                }
            }
        }
    }
}
