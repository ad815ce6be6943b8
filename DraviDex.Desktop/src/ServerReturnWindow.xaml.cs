/*
 * Lets the user return all or part of a server sales order. The constructor maps the order detail
 * JSON into item options shown in ItemsList. Both buttons go through ExecuteReturnAsync, the
 * full-return button with null and the selective one with a per-item quantity map.
 * ExecuteReturnAsync can collect a customer signature, then calls the injected return delegate
 * with the order id, quantities and reason. On success it fills the public result properties and
 * closes with DialogResult true, so the owner reads them after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DraviDex.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public partial class ServerReturnWindow
    {
        private readonly string _orderId;
        /// <summary>
        /// Receives the order id, the per-item quantities (null when OnFullReturn is used) and the
        /// reason, and returns the server's return result.
        /// </summary>
        private readonly Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> _returnOrder;
        private readonly ObservableCollection<ServerReturnItemOption> _items =
            new ObservableCollection<ServerReturnItemOption>();
        /// <summary>
        /// True only from just before the return delegate is called until it completes or throws;
        /// ExecuteReturnAsync and OnCancel both check it to ignore clicks during that time.
        /// </summary>
        private bool _submitting;

        public ServerReturnWindow(
            string orderId,
            JObject detail,
            Func<string, IReadOnlyDictionary<string, decimal>, string, Task<SalesReturnResult>> returnOrder)
        {
            InitializeComponent();
            _orderId = orderId ?? throw new ArgumentNullException("orderId");
            _returnOrder = returnOrder ?? throw new ArgumentNullException("returnOrder");
            foreach (ServerReturnItemOption item in ServerReturnItemMapper.Map(detail))
            {
                _items.Add(item);
            }
            ItemsList.ItemsSource = _items;
            // The window still opens with an empty list; only the status text tells the user there
            // is nothing to return.
            if (_items.Count == 0)
            {
                ShowStatus("该订单没有可退货商品。");
            }
        }

        /// <summary>
        /// Null until a return call completes; it is also set when the server reports failure, and
        /// then DialogResult stays unset.
        /// </summary>
        public SalesReturnResult Result { get; private set; }
        /// <summary>
        /// Null until a successful return; for a full return it holds the quantities computed from
        /// the items' remaining amounts.
        /// </summary>
        public IReadOnlyDictionary<string, decimal> ReturnedQuantities { get; private set; }
        public string ReturnReason { get; private set; } = string.Empty;
        /// <summary>
        /// Stays empty unless a signature was captured and its file was saved after a successful
        /// return.
        /// </summary>
        public string SignaturePath { get; private set; } = string.Empty;

        private async void OnFullReturn(object sender, RoutedEventArgs e)
        {
            // Null quantities mark a full return; the concrete quantities are only computed after
            // the server accepts it.
            await ExecuteReturnAsync(null);
        }

        private async void OnSelectedReturn(object sender, RoutedEventArgs e)
        {
            // An invalid selection shows TryBuild's error and makes no server call.
            if (!ServerReturnSelection.TryBuild(_items, out IReadOnlyDictionary<string, decimal> quantities, out string error))
            {
                ShowStatus(error);
                return;
            }
            await ExecuteReturnAsync(quantities);
        }

        private async Task ExecuteReturnAsync(IReadOnlyDictionary<string, decimal> itemQuantities)
        {
            if (_submitting)
            {
                return;
            }
            byte[] signaturePng = null;
            // IsChecked is a nullable bool, so an indeterminate check box counts as not requiring
            // a signature.
            if (RequireSignatureCheckBox.IsChecked == true)
            {
                var signature = new ReturnSignatureWindow { Owner = this };
                // Closing the signature window without confirming aborts before anything is sent
                // to the server.
                if (signature.ShowDialog() != true)
                {
                    ShowStatus("已取消本次退货。");
                    return;
                }
                try
                {
                    signaturePng = signature.CapturePng();
                }
                catch (Exception ex)
                {
                    ShowStatus("顾客签字采集失败：" + ex.Message);
                    return;
                }
                // A null or zero-length capture is treated like a failed capture, so the return is
                // not submitted without a usable image.
                if (signaturePng == null || signaturePng.Length == 0)
                {
                    ShowStatus("顾客签字采集失败，请重试。");
                    return;
                }
            }

            // A blank or whitespace-only reason is replaced by a default text; any other text is
            // sent trimmed.
            string reason = string.IsNullOrWhiteSpace(ReasonBox.Text) ? "顾客退货" : ReasonBox.Text.Trim();
            ShowStatus("正在提交退货退款...");
            // Set only after the signature step, so the busy flag covers the server call alone.
            _submitting = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the following code needs
                // because it sets DialogResult and updates controls.
                Result = await _returnOrder(_orderId, itemQuantities, reason).ConfigureAwait(true);
                if (Result != null && Result.Success)
                {
                    // For a full return the map is rebuilt from the items, e.g. remaining A = 2
                    // and B = 0 gives {A: 2}.
                    ReturnedQuantities = itemQuantities ?? BuildFullReturnQuantities();
                    ReturnReason = reason;
                    if (signaturePng != null)
                    {
                        try
                        {
                            // The file is written only after the server has accepted the return,
                            // and its name uses the return_id from the raw response when present.
                            SignaturePath = SaveSignature(signaturePng, TokenText(Result.Raw, "return_id"));
                        }
                        catch (Exception ex)
                        {
                            // A failed save does not undo the completed return; the note is
                            // appended to Result.Message so the owner shows it to the user.
                            Result.Message += Environment.NewLine + "退货已完成，但签字图片保存失败：" + ex.Message;
                        }
                    }
                    // Setting DialogResult closes the modal window; the return skips the failure
                    // status below.
                    DialogResult = true;
                    return;
                }
                // On failure the window stays open so the user can change the selection and retry.
                ShowStatus(Result == null ? "退货退款失败。" : Result.Message);
            }
            catch (Exception ex)
            {
                ShowStatus("退货退款失败：" + ex.Message);
            }
            finally
            {
                // Cleared in finally so a thrown exception does not leave submissions and cancel
                // blocked.
                _submitting = false;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_submitting)
            {
                return;
            }
            DialogResult = false;
        }

        private void ShowStatus(string text)
        {
            UiLocalizationService.SetText(ReturnStatusText, text);
        }

        private IReadOnlyDictionary<string, decimal> BuildFullReturnQuantities()
        {
            // Only items with a positive remaining base quantity appear, keyed by item id.
            return _items.Where(item => item.RemainingBaseQuantity > 0m)
                .ToDictionary(item => item.Id, item => item.RemainingBaseQuantity);
        }

        /// <summary>
        /// Writes the PNG under the local application data folder in a per-day subfolder and
        /// returns the full file path, which becomes SignaturePath.
        /// </summary>
        private static string SaveSignature(byte[] png, string returnId)
        {
            string date = DateTime.Now.ToString("yyyyMMdd");
            string directory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DRAVIDEX-Lite",
                "return-signatures",
                date);
            System.IO.Directory.CreateDirectory(directory);
            // Keeps only letters, digits, '-' and '_', e.g. "R/77 a" becomes "R77a"; a blank id is
            // replaced by a new GUID in N format before filtering.
            string safeId = new string((string.IsNullOrWhiteSpace(returnId)
                    ? Guid.NewGuid().ToString("N")
                    : returnId)
                .Where(character => char.IsLetterOrDigit(character) || character == '-' || character == '_')
                .ToArray());
            // If filtering removed every character (e.g. "///"), a fresh GUID is used so the file
            // name is never just a time stamp.
            if (string.IsNullOrWhiteSpace(safeId))
            {
                safeId = Guid.NewGuid().ToString("N");
            }
            // The current time as HHmmss is appended to the id to form the file name.
            string fileName = safeId + "_" + DateTime.Now.ToString("HHmmss") + ".png";
            string path = System.IO.Path.Combine(directory, fileName);
            System.IO.File.WriteAllBytes(path, png);
            return path;
        }

        private static string TokenText(JObject body, string name)
        {
            // A null body, a missing property or a JSON null all yield an empty string, which
            // SaveSignature then replaces with a GUID.
            JToken value = body == null ? null : body[name];
            return value == null || value.Type == JTokenType.Null
                ? string.Empty
                : value.ToString();
        }
    }
}
