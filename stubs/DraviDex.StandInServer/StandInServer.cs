/*
 * Stand-in for the shop's back-end server, which is not in this repository. It serves, in memory,
 * every route the Api client calls (shared/server-api.md) under http://127.0.0.1:<port>/api/,
 * seeded from seed.json beside it: logins, goods and combo paging, orders (idempotent on
 * client_order_id, stock decremented), returns (returned quantities, stock and credit restored),
 * shifts computed from the orders, members, points, credit repayment, the quick-sale report, scale
 * labels, the merchant profile, promo uploads with their own upload page and file route, and test
 * mode (a separate data set while X-ALD-Test-Mode is sent). WeChat code pay answers unpaid for
 * every code unless a test marked the code paid through the stand-in-only route
 * POST /stand-in/wxpay/mark-paid/ {"auth_code": ...}. The same routes are served over https on the
 * next port, through a TLS front (standin-https.pfx, a self-signed certificate for 127.0.0.1) that
 * relays each connection to the plain listener; the update manifest and package are fetched there.
 * Login tokens are derived from the merchant and the account, so they outlive a restart.
 *   mono DraviDex.StandInServer.exe [port] [--update <version> <folder>]
 * (default port 8765, https on port + 1); --update publishes the folder as a signed update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.StandInServer
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TcpListener _https;
        private readonly X509Certificate2 _certificate;
        private readonly object _gate = new object();
        private readonly JObject _seed;
        private readonly DataSet _live;
        private readonly DataSet _test;
        private readonly HashSet<string> _paidCodes = new HashSet<string>();
        private readonly Dictionary<string, JObject> _trades = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<UploadedFile>> _uploads = new Dictionary<string, List<UploadedFile>>();
        private readonly Dictionary<string, Tuple<string, byte[]>> _published = new Dictionary<string, Tuple<string, byte[]>>();
        private JObject _testMode = new JObject { ["active"] = false, ["enabled_by"] = "", ["enabled_at"] = null };

        private StandInServer(int port, JObject seed, int httpsPort)
        {
            Port = port;
            _seed = seed;
            _live = new DataSet(seed);
            _test = new DataSet(seed);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _https = new TcpListener(IPAddress.Loopback, httpsPort);
            _certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin-https.pfx"), string.Empty);
        }

        public int Port { get; }
        public int HttpsPort => ((IPEndPoint)_https.LocalEndpoint).Port;
        public string Root => "http://127.0.0.1:" + Port + "/";
        public string HttpsRoot => "https://127.0.0.1:" + HttpsPort + "/";
        public Uri BaseUri => new Uri(Root + "api/");

        public static void Main(string[] args)
        {
            int port = args.Length > 0 && args[0] != "--update" ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8765;
            using (var server = Start(port, httpsPort: port + 1))
            {
                Console.WriteLine("DraviDex stand-in server on " + server.BaseUri + " and " + server.HttpsRoot + " (Ctrl+C stops it)");
                int update = Array.IndexOf(args, "--update");
                if (update >= 0 && args.Length > update + 2)
                {
                    string folder = Path.GetFullPath(args[update + 2]).TrimEnd(Path.DirectorySeparatorChar);
                    var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                        .ToDictionary(file => file.Substring(folder.Length + 1).Replace('\\', '/'), File.ReadAllBytes);
                    Console.WriteLine("Update " + args[update + 1] + " published: " + UpdatePublisher.Publish(server, args[update + 1], files));
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Starts on the port, and the TLS front on httpsPort (0: any free port).</summary>
        public static StandInServer Start(int port, string seedPath = null, int httpsPort = 0)
        {
            seedPath = seedPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            var server = new StandInServer(port, JObject.Parse(File.ReadAllText(seedPath)), httpsPort);
            server._listener.Start();
            new Thread(server.Loop) { IsBackground = true }.Start();
            server._https.Start();
            new Thread(server.ServeHttps) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>Serves a file (an update manifest or package) at Root + path, with Range support.</summary>
        public void Publish(string path, string contentType, byte[] content)
        {
            lock (_gate) _published[path.TrimStart('/')] = Tuple.Create(contentType, content);
        }

        /// <summary>Stops answering, as a server that went down, keeping its data; Resume answers again.</summary>
        public void Pause() => _listener.Stop();

        public void Resume()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _https.Stop();
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        /// <summary>The TLS front: each connection is decrypted and relayed to the plain listener.</summary>
        private void ServeHttps()
        {
            while (true)
            {
                TcpClient client;
                try { client = _https.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Relay(client));
            }
        }

        private void Relay(TcpClient client)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                using (var plain = new TcpClient("127.0.0.1", Port))
                {
                    tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    var stream = plain.GetStream();
                    Task.WaitAny(tls.CopyToAsync(stream), stream.CopyToAsync(tls));
                }
            }
            catch (Exception) { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                Reply reply;
                lock (_gate) reply = Route(context.Request);
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                foreach (var header in reply.Headers) response.AddHeader(header.Key, header.Value);
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception ex)
            {
                try
                {
                    var body = Encoding.UTF8.GetBytes(new JObject { ["detail"] = ex.Message }.ToString());
                    response.StatusCode = 500;
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private Reply Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');
            string method = request.HttpMethod;
            var query = request.QueryString;
            if (path.StartsWith("upload/", StringComparison.Ordinal)) return Upload(request, path.Substring(7).Trim('/'));
            if (path.StartsWith("files/", StringComparison.Ordinal)) return DownloadUpload(path.Substring(6).Split('/'));
            if (_published.TryGetValue(path, out var published)) return Reply.File(published.Item1, published.Item2, request.Headers["Range"]);
            if (path == "stand-in/wxpay/mark-paid/" && method == "POST")
            {
                _paidCodes.Add((string)ReadBody(request)["auth_code"] ?? "");
                return Reply.Json(new JObject { ["ok"] = true });
            }
            if (!path.StartsWith("api/", StringComparison.Ordinal)) return Reply.Error(404, "Not found.");
            path = path.Substring(4);
            JObject body = method == "POST" ? ReadBody(request) : new JObject();
            if (path == "auth/employee-login/" && method == "POST") return Login(body, ownerLogin: false);
            if (path == "auth/login/" && method == "POST") return Login(body, ownerLogin: true);

            string token = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
            var user = _seed["users"].Cast<JObject>().FirstOrDefault(u => Token(u) == token);
            if (user == null) return Reply.Error(401, "登录已失效，请重新登录。");
            bool testMode = request.Headers["X-ALD-Test-Mode"] == "1" && (bool)_testMode["active"];
            var data = testMode ? _test : _live;
            string[] parts = path.TrimEnd('/').Split('/');

            switch (method + " " + path)
            {
                case "GET channel-goods/pos/": return Page(data.Goods, query);
                case "GET combos/": return Page(data.Combos, query);
                case "POST sales-orders/": return CreateOrder(data, body, user);
                case "GET sales-orders/": return ListOrders(data, query);
                case "GET sales-orders/quick-sale-report/": return QuickSaleReport(data, query);
                case "GET shift/current/": return Reply.Json(CurrentShift(data));
                case "POST shift/close/": return CloseShift(data, query["employee_name"]);
                case "GET shift/history/": return Page(new JArray(Enumerable.Reverse(data.Shifts)), query);
                case "GET customers/": return Customers(data, query);
                case "POST customers/": return CreateMember(data, body);
                case "GET points-mall/pos/goods/": return Reply.Json(new JObject { ["items"] = data.PointsGoods });
                case "POST points-mall/pos/redeem/": return Redeem(data, body);
                case "POST points-mall/pos/grant/": return Grant(data, body);
                case "POST wxpay/codepay/": return CodePay(body);
                case "GET wxpay/order-query/": return Trade(query["out_trade_no"], queried: true);
                case "POST wxpay/refund/": return Refund(body);
                case "GET scale-plu/resolve-barcode/": return ResolveScaleLabel(data, query["code"]);
                case "GET merchant/profile/": return Reply.Json((JObject)_seed["merchant"]);
                case "POST pos/promo-upload/session/": return PromoSession();
                case "GET test-mode/status/": return Reply.Json(TestModeStatus());
                case "POST test-mode/enable/": return SetTestMode(user, true);
                case "POST test-mode/disable/": return SetTestMode(user, false);
            }
            if (method == "GET" && parts.Length == 3 && parts[0] == "sales-orders" && parts[1] == "by-client")
                return OrderOr404(data.Orders.FirstOrDefault(o => (string)o["client_order_id"] == parts[2]));
            if (method == "GET" && parts.Length == 2 && parts[0] == "sales-orders")
                return OrderOr404(data.Orders.FirstOrDefault(o => (string)o["id"] == parts[1]));
            if (method == "POST" && parts.Length == 3 && parts[0] == "sales-orders" && parts[2] == "return")
                return ReturnOrder(data, parts[1], body);
            if (method == "GET" && parts.Length == 2 && parts[0] == "customers")
            {
                var customer = data.Customer(parts[1]);
                return customer == null ? Reply.Error(404, "客户不存在。") : Reply.Json(customer);
            }
            if (method == "GET" && parts.Length == 4 && parts[0] == "points-mall" && parts[2] == "member")
                return MemberPoints(data, parts[3]);
            if (method == "POST" && parts.Length == 3 && parts[0] == "wholesale-customers" && parts[2] == "repay")
                return Repay(data, parts[1], body);
            if (method == "GET" && parts.Length == 4 && parts[0] == "pos" && parts[1] == "promo-upload" && parts[3] == "files")
                return PromoFiles(parts[2]);
            return Reply.Error(404, "Not found: " + method + " " + path);
        }

        private Reply Login(JObject body, bool ownerLogin)
        {
            var merchant = (JObject)_seed["merchant"];
            var user = _seed["users"].Cast<JObject>().FirstOrDefault(u =>
                (string)u["phone"] == (string)body["phone"] && (string)u["password"] == (string)body["password"] && (bool)u["is_boss"] == ownerLogin);
            if (user == null) return Reply.Error(401, "手机号或密码错误。");
            if (!ownerLogin && (string)body["merchant_id"] != (string)merchant["merchant_id"]) return Reply.Error(401, "商户号或账号错误。");
            return Reply.Json(new JObject
            {
                ["access_token"] = Token(user),
                ["merchant_id"] = merchant["merchant_id"],
                ["shop_name"] = merchant["shop_name"],
                ["employee_id"] = user["employee_id"],
                ["employee_name"] = user["employee_name"],
                ["is_boss"] = user["is_boss"],
                ["capabilities"] = _seed["capabilities"],
                ["pricing_info"] = _seed["pricing_info"],
                ["feature_permissions"] = new JObject(),
                ["enabled_features"] = new JObject(),
                ["permissions"] = user["permissions"] ?? new JArray("*")
            });
        }

        /// <summary>The account's token: a hash of the merchant, phone and password.</summary>
        private string Token(JObject user)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(
                    _seed["merchant"]["merchant_id"] + "|" + user["phone"] + "|" + user["password"]))).Replace("-", "").ToLowerInvariant();
        }

        private static Reply Page(JArray all, System.Collections.Specialized.NameValueCollection query)
        {
            int page = Math.Max(1, Int(query["page"], 1));
            int size = Math.Max(1, Int(query["size"], 100));
            return Reply.Json(new JObject
            {
                ["items"] = new JArray(all.Skip((page - 1) * size).Take(size)),
                ["total"] = all.Count
            });
        }

        private Reply CreateOrder(DataSet data, JObject body, JObject user)
        {
            string clientOrderId = (string)body["client_order_id"];
            if (string.IsNullOrWhiteSpace(clientOrderId)) return Reply.Error(400, "client_order_id is required.");
            var existing = data.Orders.FirstOrDefault(o => (string)o["client_order_id"] == clientOrderId);
            if (existing != null) return Reply.Json(existing);
            var items = body["items"] as JArray;
            if (items == null || items.Count == 0) return Reply.Error(400, "订单没有商品。");

            var lines = new JArray();
            // Stock and combo sets change only once every check has passed: a refused order changes nothing.
            var stockChanges = new List<Action>();
            foreach (JObject item in items)
            {
                string goodsId = (string)item["goods_id"], comboId = (string)item["combo_id"];
                decimal quantity = Dec(item["quantity"]);
                int boxQty = Math.Max(1, (int?)item["box_qty"] ?? 1);
                bool isBox = (bool?)item["is_box_sale"] ?? false;
                var line = new JObject
                {
                    ["id"] = data.NextId("item"), ["goods_id"] = goodsId, ["combo_id"] = comboId,
                    ["item_type"] = comboId != null ? "combo" : "goods",
                    ["goods_name"] = item["name"], ["name"] = item["name"], ["quantity"] = quantity,
                    ["unit_price"] = Dec(item["unit_price"]), ["price"] = Dec(item["unit_price"]),
                    ["subtotal"] = Dec(item["subtotal"]), ["amount"] = Dec(item["subtotal"]),
                    ["is_box_sale"] = isBox, ["box_qty"] = isBox ? boxQty : 1, ["returned_quantity"] = 0
                };
                if (comboId != null)
                {
                    var combo = data.Combos.Cast<JObject>().FirstOrDefault(c => (string)c["id"] == comboId);
                    if (combo == null) return Reply.Error(400, "套餐不存在：" + comboId);
                    stockChanges.Add(() => combo["available_sets"] = Math.Max(0, (int)combo["available_sets"] - (int)quantity));
                    line["combo_components"] = new JArray(combo["items"].Select(c => new JObject
                        { ["goods_id"] = c["goods_id"], ["goods_name"] = c["goods_name"], ["quantity_per_set"] = c["quantity"] }));
                    foreach (var component in combo["items"]) stockChanges.Add(() => data.AddStock((string)component["goods_id"], -quantity * (int)component["quantity"]));
                }
                else if (!goodsId.StartsWith("quick_", StringComparison.Ordinal))
                {
                    var goods = data.GoodsById(goodsId);
                    if (goods == null) return Reply.Error(400, "商品不存在：" + goodsId);
                    line["base_unit"] = goods["base_unit"];
                    line["unit"] = goods["base_unit"];
                    stockChanges.Add(() => data.AddStock(goodsId, -quantity * (isBox ? boxQty : 1)));
                }
                lines.Add(line);
            }

            var payments = body["payments"] as JArray ?? new JArray(new JObject { ["method"] = body["payment_method"], ["amount"] = body["payable_amount"] });
            decimal credit = payments.Where(p => (string)p["method"] == "credit").Sum(p => Dec(p["amount"]));
            if (credit > 0)
            {
                // credit_balance is the customer's available credit; owed = credit_limit - credit_balance.
                var customer = data.Customer((string)body["customer_id"]);
                if (customer == null || (string)customer["customer_type"] != "wholesale") return Reply.Error(400, "赊账需要批发客户。");
                if (credit > Dec(customer["credit_balance"])) return Reply.Error(400, "超出赊账额度。");
                customer["credit_balance"] = Dec(customer["credit_balance"]) - credit;
            }
            stockChanges.ForEach(change => change());

            string number = "SO" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + data.NextId("order").PadLeft(4, '0');
            var order = new JObject
            {
                ["id"] = data.NextId("order-id"), ["order_no"] = number, ["order_number"] = number,
                ["client_order_id"] = clientOrderId, ["created_at"] = Utc(DateTime.UtcNow), ["status"] = "completed",
                ["payment_method"] = body["payment_method"], ["total_amount"] = Dec(body["total_amount"]),
                ["gross_amount"] = Dec(body["total_amount"]), ["payable_amount"] = Dec(body["payable_amount"]),
                ["net_amount"] = Dec(body["payable_amount"]), ["discount"] = Dec(body["discount"]), ["round_off"] = Dec(body["round_off"]),
                ["customer_id"] = body["customer_id"], ["customer_name"] = body["customer_name"], ["customer_phone"] = body["customer_phone"],
                ["customer_type"] = body["customer_type"] ?? "retail", ["order_type"] = body["order_type"],
                ["employee_name"] = body["employee_name"] ?? user["employee_name"], ["payments"] = payments,
                ["payment_transaction_id"] = body["payment_transaction_id"], ["items"] = lines
            };
            data.Orders.Add(order);
            return Reply.Json(order, 201);
        }

        private static Reply OrderOr404(JObject order) => order == null ? Reply.Error(404, "订单不存在。") : Reply.Json(order);

        private static Reply ListOrders(DataSet data, System.Collections.Specialized.NameValueCollection query)
        {
            var orders = InDateRange(data.Orders, query).OrderByDescending(o => (string)o["created_at"]).Select(o => new JObject
            {
                ["id"] = o["id"], ["order_number"] = o["order_number"], ["order_no"] = o["order_no"], ["created_at"] = o["created_at"],
                ["customer_name"] = o["customer_name"], ["customer_phone"] = o["customer_phone"], ["customer_type"] = o["customer_type"],
                ["payment_method"] = o["payment_method"], ["payable_amount"] = o["payable_amount"], ["status"] = o["status"], ["items"] = o["items"]
            });
            return Page(new JArray(orders), query);
        }

        private static IEnumerable<JObject> InDateRange(IEnumerable<JObject> orders, System.Collections.Specialized.NameValueCollection query)
        {
            string start = query["start_date"] ?? "0000-00-00", end = query["end_date"] ?? "9999-99-99";
            return orders.Where(o =>
            {
                string day = LocalDay(o);
                return string.CompareOrdinal(day, start) >= 0 && string.CompareOrdinal(day, end) <= 0;
            });
        }

        private static string LocalDay(JObject order) =>
            DateTime.Parse((string)order["created_at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static Reply ReturnOrder(DataSet data, string orderId, JObject body)
        {
            var order = data.Orders.FirstOrDefault(o => (string)o["id"] == orderId);
            if (order == null) return Reply.Error(404, "订单不存在。");
            var wanted = new Dictionary<JObject, decimal>();
            var itemIds = body["item_ids"] as JArray;
            var quantities = body["item_quantities"] as JObject;
            foreach (JObject item in order["items"])
            {
                decimal remaining = Dec(item["quantity"]) * (int)item["box_qty"] - Dec(item["returned_quantity"]);
                decimal quantity = quantities != null ? Dec(quantities[(string)item["id"]])
                    : itemIds == null || itemIds.Any(id => (string)id == (string)item["id"]) ? remaining : 0;
                if (quantity > remaining) return Reply.Error(400, "退货数量超过可退数量：" + item["name"]);
                if (quantity > 0) wanted[item] = quantity;
            }
            if (wanted.Count == 0) return Reply.Error(400, "没有可退的商品。");

            decimal refund = 0;
            foreach (var pair in wanted)
            {
                var item = pair.Key;
                decimal baseUnits = Dec(item["quantity"]) * (int)item["box_qty"];
                refund += Math.Round(Dec(item["subtotal"]) * pair.Value / baseUnits, 2, MidpointRounding.AwayFromZero);
                item["returned_quantity"] = Dec(item["returned_quantity"]) + pair.Value;
                if ((string)item["combo_id"] != null)
                    foreach (var component in item["combo_components"]) data.AddStock((string)component["goods_id"], pair.Value * (int)component["quantity_per_set"]);
                else if (!((string)item["goods_id"]).StartsWith("quick_", StringComparison.Ordinal)) data.AddStock((string)item["goods_id"], pair.Value);
            }
            // The refund cannot exceed what was paid, less the discount and round-off.
            decimal gross = Dec(order["total_amount"]);
            if (gross > 0) refund = Math.Round(refund * Dec(order["payable_amount"]) / gross, 2, MidpointRounding.AwayFromZero);

            decimal credit = order["payments"].Where(p => (string)p["method"] == "credit").Sum(p => Dec(p["amount"]));
            decimal online = order["payments"].Where(p => (string)p["method"] == "wechat_scan").Sum(p => Dec(p["amount"]));
            decimal balance = Math.Min(refund, credit - Dec(order["refunded_balance"]));
            decimal onlinePart = Math.Min(refund - balance, online - Dec(order["refunded_online"]));
            decimal cash = refund - balance - onlinePart;
            if (balance > 0)
            {
                var customer = data.Customer((string)order["customer_id"]);
                if (customer != null) customer["credit_balance"] = Dec(customer["credit_balance"]) + balance;
            }
            order["refunded_balance"] = Dec(order["refunded_balance"]) + balance;
            order["refunded_online"] = Dec(order["refunded_online"]) + onlinePart;
            bool whole = order["items"].All(i => Dec(i["returned_quantity"]) >= Dec(i["quantity"]) * (int)i["box_qty"]);
            order["status"] = whole ? "returned" : "partially_returned";
            return Reply.Json(new JObject
            {
                ["return_id"] = "R" + data.NextId("return").PadLeft(5, '0'), ["refund_status"] = "success",
                ["payment_method"] = order["payment_method"], ["partial"] = !whole, ["refund_total"] = refund,
                ["refund_cash"] = cash, ["refund_online"] = onlinePart, ["refund_balance"] = balance
            });
        }

        private static Reply QuickSaleReport(DataSet data, System.Collections.Specialized.NameValueCollection query)
        {
            string employee = query["employee_name"], name = query["name"];
            var rows = InDateRange(data.Orders, query)
                .Where(o => string.IsNullOrEmpty(employee) || (string)o["employee_name"] == employee)
                .SelectMany(o => o["items"].Cast<JObject>().Select(i => new { Order = o, Item = i }))
                .Where(x => ((string)x.Item["goods_id"] ?? "").StartsWith("quick_", StringComparison.Ordinal))
                .Where(x => string.IsNullOrEmpty(name) || ((string)x.Item["name"]).Contains(name))
                .GroupBy(x => LocalDay(x.Order) + "\n" + x.Item["name"] + "\n" + x.Order["employee_name"])
                .Select(g => new JObject
                {
                    ["sale_date"] = LocalDay(g.First().Order), ["goods_name"] = g.First().Item["name"],
                    ["employee_name"] = g.First().Order["employee_name"], ["order_count"] = g.Select(x => (string)x.Order["id"]).Distinct().Count(),
                    ["quantity"] = g.Sum(x => Dec(x.Item["quantity"])), ["amount"] = g.Sum(x => Dec(x.Item["subtotal"])),
                    ["last_at"] = g.Max(x => (string)x.Order["created_at"])
                });
            return Reply.Json(new JObject { ["items"] = new JArray(rows) });
        }

        /// <summary>The open shift: totals of the orders no shift has closed yet.</summary>
        private static JObject CurrentShift(DataSet data)
        {
            var orders = data.ShiftOrders().ToList();
            Func<string, decimal> paid = m => orders.SelectMany(o => o["payments"]).Where(p => (string)p["method"] == m).Sum(p => Dec(p["amount"]));
            return new JObject
            {
                ["order_count"] = orders.Count, ["total_amount"] = orders.Sum(o => Dec(o["payable_amount"])),
                ["cash_total"] = paid("cash"), ["wxpay_total"] = paid("wechat_scan"), ["credit_total"] = paid("credit"),
                ["since"] = Utc(data.ShiftStart),
                ["orders"] = new JArray(orders.Select(o => new JObject
                {
                    ["id"] = o["id"], ["order_number"] = o["order_number"], ["order_no"] = o["order_no"], ["created_at"] = o["created_at"],
                    ["payment_method"] = o["payment_method"], ["net_amount"] = o["net_amount"], ["discount"] = o["discount"],
                    ["status"] = o["status"], ["item_count"] = ((JArray)o["items"]).Count
                }))
            };
        }

        private static Reply CloseShift(DataSet data, string employeeName)
        {
            var current = CurrentShift(data);
            var shift = new JObject
            {
                ["id"] = "S" + data.NextId("shift").PadLeft(4, '0'), ["employee_name"] = employeeName ?? "",
                ["start_time"] = Utc(data.ShiftStart), ["end_time"] = Utc(DateTime.UtcNow),
                ["cash_total"] = current["cash_total"], ["wxpay_total"] = current["wxpay_total"], ["credit_total"] = current["credit_total"],
                ["total_amount"] = current["total_amount"], ["order_count"] = current["order_count"]
            };
            data.Shifts.Add(shift);
            foreach (var order in data.ShiftOrders().ToList()) order["shift_id"] = shift["id"];
            data.ShiftStart = DateTime.UtcNow;
            return Reply.Json(new JObject { ["ok"] = true, ["shift_id"] = shift["id"], ["order_count"] = shift["order_count"], ["total_amount"] = shift["total_amount"] });
        }

        private static Reply Customers(DataSet data, System.Collections.Specialized.NameValueCollection query)
        {
            string type = query["customer_type"], keyword = (query["keyword"] ?? "").Trim();
            var found = data.Customers.Cast<JObject>().Where(c =>
                (string.IsNullOrEmpty(type) || (string)c["customer_type"] == type) &&
                (keyword.Length == 0 || ((string)c["name"]).Contains(keyword) || ((string)c["phone"]).Contains(keyword)));
            return Page(new JArray(found), query);
        }

        private static Reply CreateMember(DataSet data, JObject body)
        {
            string name = ((string)body["name"] ?? "").Trim(), phone = ((string)body["phone"] ?? "").Trim();
            if (name.Length == 0 || phone.Length < 7) return Reply.Error(400, "请填写会员姓名和有效手机号。");
            if (data.Customers.Any(c => (string)c["phone"] == phone && (string)c["customer_type"] == "member")) return Reply.Error(400, "该手机号已是会员。");
            var member = new JObject
            {
                ["id"] = "c-" + data.NextId("customer"), ["customer_type"] = "member", ["name"] = name, ["phone"] = phone,
                ["level"] = "普通会员", ["points"] = 0, ["balance"] = 0, ["discount_rate"] = 1, ["member_level_discount"] = 100,
                ["created_at"] = Utc(DateTime.UtcNow)
            };
            data.Customers.Add(member);
            return Reply.Json(member, 201);
        }

        private static Reply MemberPoints(DataSet data, string memberId)
        {
            var member = data.Customer(memberId);
            if (member == null || (string)member["customer_type"] != "member") return Reply.Error(404, "会员不存在。");
            return Reply.Json(new JObject
            {
                ["member_id"] = member["id"], ["name"] = member["name"], ["phone"] = member["phone"],
                ["points"] = (int)member["points"], ["expiring_points"] = 0
            });
        }

        private static Reply Redeem(DataSet data, JObject body)
        {
            var member = data.Customer((string)body["member_id"]);
            var goods = data.PointsGoods.Cast<JObject>().FirstOrDefault(g => (string)g["id"] == (string)body["goods_id"]);
            int quantity = (int?)body["quantity"] ?? 0;
            if (member == null || goods == null || quantity <= 0) return Reply.Error(400, "会员或兑换商品无效。");
            int cost = (int)goods["points_required"] * quantity;
            if ((int)member["points"] < cost) return Reply.Error(400, "积分不足。");
            if (goods["stock"] != null && (int)goods["stock"] < quantity) return Reply.Error(400, "兑换商品库存不足。");
            if (goods["stock"] != null) goods["stock"] = (int)goods["stock"] - quantity;
            member["points"] = (int)member["points"] - cost;
            return Reply.Json(new JObject { ["balance"] = (int)member["points"] });
        }

        private static Reply Grant(DataSet data, JObject body)
        {
            var member = data.Customer((string)body["member_id"]);
            int points = (int?)body["points"] ?? 0;
            if (member == null || points == 0) return Reply.Error(400, "会员或积分无效。");
            if ((int)member["points"] + points < 0) return Reply.Error(400, "积分不足以扣减。");
            member["points"] = (int)member["points"] + points;
            return Reply.Json(new JObject { ["points"] = (int)member["points"] });
        }

        private static Reply Repay(DataSet data, string customerId, JObject body)
        {
            var customer = data.Customer(customerId);
            decimal amount = Dec(body["amount"]);
            if (customer == null || (string)customer["customer_type"] != "wholesale") return Reply.Error(404, "批发客户不存在。");
            decimal owed = Dec(customer["credit_limit"]) - Dec(customer["credit_balance"]);
            if (amount <= 0 || amount > owed) return Reply.Error(400, "还款金额无效或超过欠款。");
            customer["credit_balance"] = Dec(customer["credit_balance"]) + amount;
            return Reply.Json(new JObject { ["credit_balance"] = customer["credit_balance"], ["amount"] = amount, ["message"] = "还款成功" });
        }

        private Reply CodePay(JObject body)
        {
            string outTradeNo = (string)body["order_id"];
            if (string.IsNullOrWhiteSpace(outTradeNo) || string.IsNullOrWhiteSpace((string)body["auth_code"])) return Reply.Error(400, "付款码和订单号必填。");
            _trades[outTradeNo] = new JObject { ["auth_code"] = body["auth_code"], ["amount"] = Dec(body["amount"]), ["queries"] = 0, ["refunded"] = false };
            return Trade(outTradeNo, queried: false);
        }

        private Reply Trade(string outTradeNo, bool queried)
        {
            if (outTradeNo == null || !_trades.TryGetValue(outTradeNo, out var trade)) return Reply.Error(404, "交易不存在。");
            if (queried) trade["queries"] = (int)trade["queries"] + 1;
            bool paid = _paidCodes.Contains((string)trade["auth_code"]);
            string state = paid ? ((bool)trade["refunded"] ? "REFUND" : "SUCCESS") : (int)trade["queries"] == 0 ? "USERPAYING" : "NOTPAY";
            return Reply.Json(new JObject
            {
                ["trade_state"] = state, ["out_trade_no"] = outTradeNo,
                ["transaction_id"] = paid ? "wx" + Math.Abs(outTradeNo.GetHashCode()).ToString(CultureInfo.InvariantCulture) : ""
            });
        }

        private Reply Refund(JObject body)
        {
            string outTradeNo = (string)body["out_trade_no"];
            if (outTradeNo == null || !_trades.TryGetValue(outTradeNo, out var trade) || !_paidCodes.Contains((string)trade["auth_code"]))
                return Reply.Error(400, "交易未支付，无法退款。");
            if (Dec(body["amount"]) > Dec(trade["amount"])) return Reply.Error(400, "退款金额超过支付金额。");
            trade["refunded"] = true;
            return Reply.Json(new JObject { ["status"] = "SUCCESS" });
        }

        /// <summary>Scale labels: 49 + five-digit PLU code + weight in grams (five digits) + a check digit.</summary>
        private static Reply ResolveScaleLabel(DataSet data, string code)
        {
            code = (code ?? "").Trim();
            var plu = code.Length == 13 && code.StartsWith("49", StringComparison.Ordinal)
                ? data.Plu.FirstOrDefault(p => (string)p["code"] == code.Substring(2, 5)) : null;
            var goods = plu == null ? null : data.GoodsById((string)plu["goods_id"]);
            if (goods == null) return Reply.Json(new JObject { ["found"] = false });
            decimal kg = int.Parse(code.Substring(7, 5), CultureInfo.InvariantCulture) / 1000m;
            return Reply.Json(new JObject
            {
                ["found"] = true, ["quantity"] = kg,
                ["total_price"] = Math.Round(kg * Dec(goods["selling_price"]), 2, MidpointRounding.AwayFromZero), ["goods"] = goods
            });
        }

        private Reply PromoSession()
        {
            string token = Guid.NewGuid().ToString("N");
            _uploads[token] = new List<UploadedFile>();
            return Reply.Json(new JObject { ["token"] = token, ["public_url"] = Root + "upload/" + token + "/", ["minutes"] = 30, ["max_uploads"] = 20 });
        }

        private Reply PromoFiles(string token)
        {
            if (!_uploads.TryGetValue(token, out var files)) return Reply.Error(404, "上传会话不存在。");
            return Reply.Json(new JObject
            {
                ["files"] = new JArray(files.Select((f, i) => new JObject
                {
                    ["id"] = (i + 1).ToString(CultureInfo.InvariantCulture), ["file_url"] = Root + "files/" + token + "/" + (i + 1),
                    ["file_name"] = f.Name, ["content_type"] = f.ContentType
                })),
                ["used"] = files.Count, ["remaining"] = 20 - files.Count, ["max_uploads"] = 20
            });
        }

        /// <summary>The phone's upload page (GET) and its form post, a multipart file or a raw image body.</summary>
        private Reply Upload(HttpListenerRequest request, string token)
        {
            if (!_uploads.TryGetValue(token, out var files)) return Reply.Error(404, "上传会话不存在。");
            if (request.HttpMethod == "GET")
                return Reply.Html("<html><body><form method='post' enctype='multipart/form-data'><input type='file' name='file' accept='image/*'>" +
                                  "<button>上传</button></form><p>" + files.Count + "/20</p></body></html>");
            if (files.Count >= 20) return Reply.Error(400, "已达到上传数量上限。");
            byte[] bytes;
            using (var buffer = new MemoryStream()) { request.InputStream.CopyTo(buffer); bytes = buffer.ToArray(); }
            var file = new UploadedFile { Name = request.Headers["X-File-Name"] ?? "upload", ContentType = request.ContentType ?? "", Bytes = bytes };
            if (file.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) file = UploadedFile.FromMultipart(file.ContentType, bytes);
            files.Add(file);
            return Reply.Html("<html><body><p>已上传 " + files.Count + "/20</p><a href=''>继续上传</a></body></html>");
        }

        private Reply DownloadUpload(string[] parts)
        {
            if (parts.Length != 2 || !_uploads.TryGetValue(parts[0], out var files) || !int.TryParse(parts[1], out int index) || index < 1 || index > files.Count)
                return Reply.Error(404, "文件不存在。");
            return Reply.File(files[index - 1].ContentType, files[index - 1].Bytes, null);
        }

        private JObject TestModeStatus()
        {
            var status = (JObject)_testMode.DeepClone();
            status["sample_counts"] = new JObject { ["goods"] = _test.Goods.Count, ["warehouses"] = (int?)_seed["warehouses"] ?? 1 };
            status["active_terminal_count"] = (bool)_testMode["active"] ? 1 : 0;
            return status;
        }

        private Reply SetTestMode(JObject user, bool enabled)
        {
            if (!(bool)user["is_boss"]) return Reply.Error(403, "只有老板可以切换测试模式。");
            _testMode = new JObject
            {
                ["active"] = enabled, ["enabled_by"] = enabled ? user["employee_name"] : "", ["enabled_at"] = enabled ? Utc(DateTime.UtcNow) : null
            };
            return Reply.Json(TestModeStatus());
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
        }

        private static string Utc(DateTime value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        private static decimal Dec(JToken token) =>
            token == null || token.Type == JTokenType.Null ? 0m : decimal.Parse((token as JValue)?.ToString(CultureInfo.InvariantCulture) ?? token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static int Int(string text, int fallback) => int.TryParse(text, out int value) ? value : fallback;

        /// <summary>One data set: the live one, or the separate one used while test mode is on.</summary>
        private sealed class DataSet
        {
            private readonly Dictionary<string, int> _counters = new Dictionary<string, int>();

            public DataSet(JObject seed)
            {
                Goods = (JArray)seed["goods"].DeepClone();
                Combos = (JArray)seed["combos"].DeepClone();
                Customers = (JArray)seed["customers"].DeepClone();
                PointsGoods = (JArray)seed["points_goods"].DeepClone();
                Plu = (JArray)seed["scale_plu"].DeepClone();
            }

            public JArray Goods { get; }
            public JArray Combos { get; }
            public JArray Customers { get; }
            public JArray PointsGoods { get; }
            public JArray Plu { get; }
            public List<JObject> Orders { get; } = new List<JObject>();
            public List<JObject> Shifts { get; } = new List<JObject>();
            public DateTime ShiftStart { get; set; } = DateTime.UtcNow;

            public string NextId(string kind)
            {
                _counters.TryGetValue(kind, out int value);
                _counters[kind] = ++value;
                return value.ToString(CultureInfo.InvariantCulture);
            }

            public JObject GoodsById(string id) => Goods.Cast<JObject>().FirstOrDefault(g => (string)g["id"] == id);
            public JObject Customer(string id) => Customers.Cast<JObject>().FirstOrDefault(c => (string)c["id"] == id);

            public void AddStock(string goodsId, decimal change)
            {
                var goods = GoodsById(goodsId);
                if (goods != null) goods["stock"] = Dec(goods["stock"]) + change;
            }

            public IEnumerable<JObject> ShiftOrders() => Orders.Where(o => o["shift_id"] == null);
        }

        private sealed class UploadedFile
        {
            public string Name;
            public string ContentType;
            public byte[] Bytes;

            /// <summary>The first file part of a multipart/form-data body.</summary>
            public static UploadedFile FromMultipart(string contentType, byte[] body)
            {
                string boundary = "--" + contentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
                var latin = Encoding.GetEncoding(28591);
                string text = latin.GetString(body);
                int start = text.IndexOf(boundary, StringComparison.Ordinal) + boundary.Length + 2;
                int headerEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                string headers = text.Substring(start, headerEnd - start);
                int end = text.IndexOf("\r\n" + boundary, headerEnd, StringComparison.Ordinal);
                var fileName = System.Text.RegularExpressions.Regex.Match(headers, "filename=\"?([^\";\r\n]+)");
                string name = fileName.Success ? fileName.Groups[1].Value : "upload";
                string type = headers.Split('\n').Select(h => h.Trim()).FirstOrDefault(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase));
                return new UploadedFile
                {
                    Name = Encoding.UTF8.GetString(latin.GetBytes(name)),
                    ContentType = type == null ? "application/octet-stream" : type.Substring(13).Trim(),
                    Bytes = latin.GetBytes(text.Substring(headerEnd + 4, end - headerEnd - 4))
                };
            }
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body = new byte[0];
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public static Reply Json(JToken body, int status = 200) =>
                new Reply { Status = status, Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None)) };

            public static Reply Error(int status, string detail) => Json(new JObject { ["detail"] = detail }, status);

            public static Reply Html(string html) =>
                new Reply { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html) };

            public static Reply File(string contentType, byte[] content, string range)
            {
                var reply = new Reply { ContentType = contentType, Body = content };
                if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && long.TryParse(range.Substring(6).TrimEnd('-'), out long from) && from < content.Length)
                {
                    reply.Status = 206;
                    reply.Body = content.Skip((int)from).ToArray();
                    reply.Headers["Content-Range"] = "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length;
                }
                return reply;
            }
        }
    }
}
