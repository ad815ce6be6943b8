/*
 * Builds preview windows filled with fixed demo data: the cashier screen, member picker, customer
 * display settings and shift summary. Each factory seeds its own SQLite files under the given data
 * directory through SqliteBootstrapper and the local repositories. It then hands those stores,
 * plus null or stubbed delegates, to the real windows and view models. Every record uses the
 * merchant id ALDPREVIEW, and CreateShiftHistoryPreview serves as the server history source for
 * both the cashier and shift summary windows. PreviewThumbnailDataSource draws a placeholder image
 * whose colour comes from the image URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DraviDex.Api;
using DraviDex.Data;

namespace DraviDex.Desktop
{
    // 生成网页/WPF 比对截图的本地预览入口。
    internal static class UiParityPreview
    {
        /// <summary>
        /// Assembles the full cashier window from the seeded view model, a sales database, a shift
        /// audit store and preview-only preference files; most optional services are passed as
        /// null, and the window is fixed at 1280×800 and centred.
        /// </summary>
        public static Window Create(string dataDirectory, bool boxSaleMode = false)
        {
            var viewModel = CreateViewModel(dataDirectory);

            // Box-sale mode is applied to the view model before the window is built, so the first
            // render already shows the box price tier.
            if (boxSaleMode)
            {
                viewModel.PriceTierIndex = 2; // 箱价
                viewModel.IsBoxSaleMode = true;
            }

            // The preference file is loaded, its AutoOpen flag is forced to false and saved back,
            // and only then is the same store instance handed to the window, so any earlier value
            // in the file is overwritten on every call.
            var customerDisplayPreferences = new CustomerDisplayPreferencesStore(Path.Combine(dataDirectory, "ui-parity-customer-display.xml"));
            var preferences = customerDisplayPreferences.Load();
            preferences.AutoOpen = false;
            customerDisplayPreferences.Save(preferences);

            // The sales repository and the shift audit store both open ui-parity-sales.db, so
            // preview sale rows and shift audits live in one file.
            var windowSalesRepository = CreateSalesRepository(dataDirectory);
            var shiftAuditStore = CreateShiftAuditStore(dataDirectory);

            // The update view model gets a shutdown action that does nothing, so a completed
            // install from this window leaves the process running.
            return new CashierWindow(
                viewModel,
                null,
                windowSalesRepository,
                "ALDPREVIEW",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                "",
                null,
                null,
                null,
                false,
                shiftAuditStore,
                null,
                customerDisplayPreferences,
                null,
                null,
                new PromoSlideLibrary(Path.Combine(dataDirectory, "ui-parity-promos")),
                null,
                new UpdateViewModel(new Uri("https://dl.updates.example/win7-lite/update-x64.json"), new DraviDex.Api.UpdateDownloadService(), dataDirectory, () => { }),
                new PosUiPreferencesStore(Path.Combine(dataDirectory, "ui-parity-ui.xml")),
                null,
                CreateShiftHistoryPreview,
                null,
                null
            )
            {
                Width = 1280,
                Height = 800,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
        }

        /// <summary>
        /// Builds a member picker whose search delegate ignores both the keyword and the
        /// cancellation token and always returns the same two demo members.
        /// </summary>
        public static Window CreateMemberPicker()
        {
            var viewModel = new MemberPickerViewModel((keyword, cancellationToken) => Task.FromResult<IReadOnlyList<MemberCustomer>>(new[]
            {
                new MemberCustomer(
                    "preview-member-1",
                    "演示会员·阿依古丽",
                    "13800138000",
                    "member",
                    "金卡会员",
                    1280,
                    356.50m,
                    1m,
                    95m,
                    null),
                new MemberCustomer(
                    "preview-member-2",
                    "演示会员·艾力",
                    "13900139000",
                    "member",
                    "普通会员",
                    320,
                    80m,
                    1m,
                    100m,
                    null)
            }))
            {
                SearchText = "138"
            };
            // The search runs to completion synchronously before the window exists, so the list is
            // already filled when it first renders; the 138 text only appears in the box, since
            // the stub ignores it.
            viewModel.SearchAsync().GetAwaiter().GetResult();

            return new MemberPickerWindow(viewModel, createMember: null)
            {
                Width = 430,
                Height = 700
            };
        }

        /// <summary>
        /// Opens the settings against the same preview preference file as Create; display state is
        /// a local flag captured by the three lambdas, so open and close only flip that in-memory
        /// value.
        /// </summary>
        public static Window CreateCustomerDisplaySettings(string dataDirectory)
        {
            var preferences = new CustomerDisplayPreferencesStore(Path.Combine(dataDirectory, "ui-parity-customer-display.xml"));
            var displayOpen = false;
            return new CustomerDisplaySettingsWindow(
                preferences,
                () => displayOpen,
                () => displayOpen = true,
                () => displayOpen = false)
            {
                Width = 620,
                Height = 470
            };
        }

        /// <summary>
        /// Builds the shift summary from its own database holding two local sales of 27.00 cash and
        /// 3.00 WeChat, placed 50 and 58 minutes after a start two hours back, so both fall inside
        /// the shift.
        /// </summary>
        public static Window CreateShiftSummary(string dataDirectory, bool showCashVariance = false)
        {
            var databasePath = Path.Combine(dataDirectory, "ui-parity-shift-summary.db");
            SqliteBootstrapper.Initialize(databasePath);
            var sales = new LocalSalesRepository(databasePath);
            var since = DateTime.Now.AddHours(-2);
            sales.Upsert(new LocalSaleRecord(
                "ALDPREVIEW",
                "preview-shift-sale-1",
                "CYSATIX-SHIFT-000128",
                since.AddMinutes(50),
                27m,
                0m,
                0m,
                "现金",
                "synced",
                3,
                "",
                "",
                "",
                ""));
            sales.Upsert(new LocalSaleRecord(
                "ALDPREVIEW",
                "preview-shift-sale-2",
                "CYSATIX-SHIFT-000129",
                since.AddMinutes(58),
                3m,
                0m,
                0m,
                "微信",
                "synced",
                1,
                "",
                "",
                "",
                ""));
            // The server summary mirrors the local sales, with 2 orders and 27 + 3 = 30 total
            // under the same order numbers and times; payment methods use cash and wechat codes
            // here, while the local rows carry display labels.
            var serverSummary = new ServerShiftSummary
            {
                Since = since,
                OrderCount = 2,
                TotalAmount = 30m,
                CashTotal = 27m,
                WeChatTotal = 3m,
                CreditTotal = 0m,
                Orders = new List<ServerShiftOrder>
                {
                    new ServerShiftOrder { Id = "preview-shift-order-1", OrderNumber = "CYSATIX-SHIFT-000128", CreatedAt = since.AddMinutes(50), ItemCount = 3, TotalAmount = 27m, Discount = 0m, PaymentMethod = "cash", Status = "completed" },
                    new ServerShiftOrder { Id = "preview-shift-order-2", OrderNumber = "CYSATIX-SHIFT-000129", CreatedAt = since.AddMinutes(58), ItemCount = 1, TotalAmount = 3m, Discount = 0m, PaymentMethod = "wechat", Status = "completed" }
                }
            };
            var viewModel = new ShiftSummaryViewModel(
                sales,
                "ALDPREVIEW",
                since,
                () => Task.FromResult(serverSummary),
                null,
                null,
                "演示收银员",
                new ShiftAuditRepository(databasePath),
                null);
            // The stub delegate already holds a completed task with serverSummary, so this
            // blocking wait returns once the view model has processed it.
            viewModel.LoadServerAsync().GetAwaiter().GetResult();
            // 销售现金固定为 27.00；换一个已经输入的金额，避免长度和数字造成视觉差异。
            viewModel.CountedCashText = showCashVariance ? "25.00" : "27.00";
            // With variance shown, 25.00 counted against 27.00 leaves 2.00 short and a reason is
            // filled in; otherwise the reason keeps the view model's default.
            if (showCashVariance)
            {
                viewModel.VarianceReason = "找零备用金差异";
            }
            // The window gets a second ShiftAuditRepository on the same database path, and the
            // shared CreateShiftHistoryPreview as its history source.
            return new ShiftSummaryWindow(viewModel, new ShiftAuditRepository(databasePath), "ALDPREVIEW", CreateShiftHistoryPreview)
            {
                Width = 1120,
                Height = 760,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
        }

        /// <summary>
        /// Replaces ALDPREVIEW's cached goods in ui-parity-preview.db with six demo items, then
        /// builds a CashierViewModel whose scale barcode lookup always yields null and whose order
        /// submission always returns the fixed id and order number below.
        /// </summary>
        public static CashierViewModel CreateViewModel(string dataDirectory)
        {
            var databasePath = Path.Combine(dataDirectory, "ui-parity-preview.db");
            SqliteBootstrapper.Initialize(databasePath);
            var goodsCache = new GoodsCacheRepository(databasePath);
            // Arguments follow the Goods helper order; the rice row has zero stock, and the rice
            // and tissue rows are not boxable, so out-of-stock and non-box cases appear on screen.
            goodsCache.ReplaceMerchantGoods("ALDPREVIEW", new[]
            {
                Goods("preview-flour", "天山面粉 精制粉 10kg", "690000000001", 9, 45m, 43m, 41m, "袋", true, 2, 86m, "cat-food-flour", "面粉", "cat-food", "米面粮油"),
                Goods("preview-oil", "艾力努尔 葵花籽油 5L", "690000000002", 21, 79m, 75m, 72m, "桶", true, 4, 300m, "cat-food-oil", "食用油", "cat-food", "米面粮油"),
                Goods("preview-milk", "花园纯牛奶 200ml×20", "690000000003", 18, 48m, 46m, 44m, "箱", true, 20, 46m, "cat-drink-milk", "乳品", "cat-drink", "饮料乳品"),
                Goods("preview-water", "农夫山泉 550ml×24", "690000000004", 26, 36m, 34m, 32m, "箱", true, 24, 34m, "cat-drink-water", "饮用水", "cat-drink", "饮料乳品"),
                Goods("preview-rice", "艾力努尔 大米 10kg", "690000000005", 0, 65m, 62m, 60m, "袋", false, 1, 0m, "cat-food-rice", "大米", "cat-food", "米面粮油"),
                Goods("preview-tissue", "心相印 抽纸 10包", "690000000006", 33, 29m, 27m, 25m, "提", false, 1, 0m, "cat-home-paper", "纸品", "cat-home", "家居家纺")
            });

            // Feature access is PosFeatureAccess.AllAllowed(), and the subscription is a buyout
            // gold terminal.
            var viewModel = new CashierViewModel(
                "ALDPREVIEW",
                goodsCache,
                _ => Task.FromResult<ScaleBarcodeResolution>(null),
                null,
                request => Task.FromResult(new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = "preview-order",
                    ["order_no"] = "PREVIEW-ORDER"
                }),
                null,
                "",
                UiLocalizationService.TranslateCurrent("演示收银员"),
                "",
                "CYSATIX 味满香演示店",
                null,
                null,
                null,
                null,
                null,
                false,
                PosFeatureAccess.AllAllowed(),
                null,
                null,
                null,
                null,
                null,
                null,
                new MerchantSubscriptionInfo
                {
                    TerminalType = "gold",
                    TerminalName = "金钻终端·Vip",
                    BillingPlan = "buyout",
                    BillingName = "买断版",
                    IsBuyout = true
                },
                null,
                null);

            // Adds the first and then the third entry of the initial search results through
            // AddCachedGoods; each step checks the count first, so a shorter list adds fewer items
            // or none.
            if (viewModel.SearchResults.Count > 0)
            {
                viewModel.AddCachedGoods(viewModel.SearchResults[0]);
            }

            if (viewModel.SearchResults.Count > 2)
            {
                viewModel.AddCachedGoods(viewModel.SearchResults[2]);
            }

            return viewModel;
        }

        private static CachedGoods Goods(
            string id,
            string name,
            string barcode,
            decimal stock,
            decimal sellingPrice,
            decimal memberPrice,
            decimal wholesalePrice,
            string unit,
            bool boxable,
            int boxQty,
            decimal boxPrice,
            string categoryId,
            string categoryName,
            string topCategoryId,
            string topCategoryName)
        {
            return new CachedGoods(
                id,
                name,
                barcode,
                stock,
                sellingPrice,
                memberPrice,
                wholesalePrice,
                unit,
                "preview://" + id,
                boxable,
                boxQty,
                boxPrice,
                false,
                categoryId,
                categoryName,
                topCategoryId,
                topCategoryName,
                topCategorySortOrder: 0);
        }

        /// <summary>
        /// Seeds three sales dated 8 minutes, 20 minutes and 2 hours ago; the first carries a
        /// multi-line item summary joined with Environment.NewLine, and the third is marked
        /// returned, so the list shows both states.
        /// </summary>
        private static LocalSalesRepository CreateSalesRepository(string dataDirectory)
        {
            var databasePath = Path.Combine(dataDirectory, "ui-parity-sales.db");
            SqliteBootstrapper.Initialize(databasePath);
            var repository = new LocalSalesRepository(databasePath);
            repository.Upsert(new LocalSaleRecord(
                "ALDPREVIEW",
                "preview-sale-1",
                "PREVIEW-001",
                DateTime.Now.AddMinutes(-8),
                48.27m,
                1.50m,
                0.23m,
                "现金",
                "synced",
                3,
                "娃哈哈AD钙奶 × 1  ￥2.13" + Environment.NewLine + "农夫山泉矿泉水4L × 1  ￥5.10" + Environment.NewLine + "伊利酸奶100g × 1  ￥2.50",
                "",
                "",
                ""));
            repository.Upsert(new LocalSaleRecord("ALDPREVIEW", "preview-sale-2", "PREVIEW-002", DateTime.Now.AddMinutes(-20), 65m, 0m, 0m, "现金", "synced", 1, "示例商品 × 1  ￥65.00", "", "", ""));
            repository.Upsert(new LocalSaleRecord("ALDPREVIEW", "preview-sale-3", "PREVIEW-003", DateTime.Now.AddHours(-2), 100m, 0m, 0m, "现金", "returned", 2, "示例退货商品 × 2  ￥100.00", "", "", ""));
            return repository;
        }

        /// <summary>
        /// Seeds audits only when ListRecent finds none for ALDPREVIEW, so repeated calls on the
        /// same file leave existing audits alone.
        /// </summary>
        private static ShiftAuditRepository CreateShiftAuditStore(string dataDirectory)
        {
            var databasePath = Path.Combine(dataDirectory, "ui-parity-sales.db");
            SqliteBootstrapper.Initialize(databasePath);
            var auditStore = new ShiftAuditRepository(databasePath);
            if (auditStore.ListRecent("ALDPREVIEW", 10).Count > 0)
            {
                return auditStore;
            }

            // For day 2, the shift starts two days ago at 08:00 with 200 expected, 198 counted and
            // a variance of -2, and closes at 18:00 with 10 orders and 500 + 2 × 30 = 560; only
            // day 1 gets a variance reason.
            for (var day = 1; day <= 3; day++)
            {
                var startedAt = DateTime.Now.Date.AddDays(-day).AddHours(8);
                var auditId = "preview-shift-" + day;
                auditStore.Begin(new ShiftAuditRecord
                {
                    MerchantId = "ALDPREVIEW",
                    AuditId = auditId,
                    EmployeeName = "演示收银员 " + day,
                    StartedAt = startedAt,
                    ExpectedCash = 100m * day,
                    CountedCash = 100m * day - day,
                    Variance = -day,
                    VarianceReason = day == 1 ? "找零差异" : string.Empty
                });
                auditStore.MarkClosed("ALDPREVIEW", auditId, "preview-server-shift-" + day, startedAt.AddHours(10), 8 + day, 500m + day * 30m);
            }
            return auditStore;
        }

        /// <summary>
        /// Returns one completed history item, four days back from 08:00 to 18:00, whose id differs
        /// from the preview-server-shift-N ids that the local audits are closed with.
        /// </summary>
        private static Task<IReadOnlyList<ServerShiftHistoryItem>> CreateShiftHistoryPreview()
        {
            IReadOnlyList<ServerShiftHistoryItem> history = new[]
            {
                new ServerShiftHistoryItem
                {
                    Id = "preview-server-only-shift",
                    EmployeeName = "服务端示范员工",
                    StartedAt = DateTime.Now.Date.AddDays(-4).AddHours(8),
                    EndedAt = DateTime.Now.Date.AddDays(-4).AddHours(18),
                    CashTotal = 620m,
                    TotalAmount = 880m,
                    OrderCount = 16
                }
            };
            return Task.FromResult(history);
        }

        /// <summary>
        /// Draws a placeholder instead of fetching the URL: a square at least 32 pixels wide,
        /// filled with a URL-derived colour, with a white circle on top, returned as PNG bytes.
        /// </summary>
        internal sealed class PreviewThumbnailDataSource : IThumbnailDataSource
        {
            public Task<byte[]> GetThumbnailAsync(string imageUrl, int width, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var size = Math.Max(32, width);
                using (var bitmap = new System.Drawing.Bitmap(size, size))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // A null URL is treated as empty. Remainders are taken before Math.Abs, so
                    // even for negative hashes red stays in 80–199, green in 100–199 and blue in
                    // 110–209, all valid for Color.FromArgb.
                    var hash = StringComparer.Ordinal.GetHashCode(imageUrl ?? string.Empty);
                    var red = 80 + Math.Abs(hash % 120);
                    var green = 100 + Math.Abs((hash / 7) % 100);
                    var blue = 110 + Math.Abs((hash / 13) % 100);
                    using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(red, green, blue)))
                    {
                        graphics.FillRectangle(brush, 0, 0, size, size);
                    }

                    using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        // For size 100, the circle sits at (22, 18) with diameter 56, centred
                        // horizontally and slightly above the vertical middle.
                        graphics.FillEllipse(brush, size * .22f, size * .18f, size * .56f, size * .56f);
                    }

                    using (var stream = new MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        return Task.FromResult(stream.ToArray());
                    }
                }
            }
        }
    }
}
