/*
 * The management center's promo tab: the slides of the PromoSlideLibrary, adding local images,
 * removing one, the interval, and a phone upload session. CreatePhoneSessionAsync asks the server
 * for an upload session, shows its address for the phone to open, then checks the session's files
 * every few seconds and copies each new image into the library until the session ends or the view
 * model is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using DraviDex.Api;

namespace DraviDex.Desktop
{
    public sealed class PromoCenterViewModel : ObservableObject, IDisposable
    {
        private readonly PromoSlideLibrary _library;
        private readonly PromoUploadService _uploads;
        private readonly HashSet<string> _fetched = new HashSet<string>();
        private CancellationTokenSource _session;
        private string _statusText = string.Empty;

        public PromoCenterViewModel(PromoSlideLibrary library, PromoUploadService uploads)
        {
            _library = library ?? throw new ArgumentNullException(nameof(library));
            _uploads = uploads;
            Slides = new ObservableCollection<string>(_library.Files);
            _library.Changed += OnLibraryChanged;
        }

        /// <summary>How long to wait between two looks at the phone upload session's files.</summary>
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(3);

        public ObservableCollection<string> Slides { get; }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        public void AddLocal(string path)
        {
            _library.Add(path);
            StatusText = "已添加宣传图片：" + System.IO.Path.GetFileName(path);
        }

        public void Remove(string path)
        {
            _library.Remove(path);
            StatusText = "已删除宣传图片";
        }

        public void SetIntervalSeconds(int seconds)
        {
            _library.SetIntervalSeconds(seconds);
            StatusText = "轮播间隔：" + _library.IntervalSeconds + " 秒";
        }

        public async Task CreatePhoneSessionAsync()
        {
            if (_uploads == null) { StatusText = "手机上传不可用：未连接服务器"; return; }
            _session?.Cancel();
            var session = new CancellationTokenSource();
            _session = session;
            PromoUploadSession upload;
            try
            {
                upload = await _uploads.CreateSessionAsync(session.Token);
            }
            catch (Exception ex)
            {
                StatusText = "创建手机上传失败：" + ex.Message;
                return;
            }
            StatusText = "请用手机打开 " + upload.PublicUrl + " 上传图片（" + upload.Minutes + " 分钟内有效，最多 " + upload.MaxUploads + " 张）";
            var ends = DateTime.UtcNow.AddMinutes(upload.Minutes);
            while (!session.IsCancellationRequested && DateTime.UtcNow < ends)
            {
                try
                {
                    await FetchNewFilesAsync(upload.Token, session.Token);
                    await Task.Delay(PollInterval, session.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    StatusText = "手机上传同步失败：" + ex.Message;
                    return;
                }
            }
        }

        private async Task FetchNewFilesAsync(string token, CancellationToken cancellationToken)
        {
            var result = await _uploads.ListFilesAsync(token, cancellationToken);
            foreach (var file in result.Files)
            {
                if (!_fetched.Add(token + "/" + file.Id)) continue;
                if (!file.IsImage) { StatusText = "已跳过非图片文件：" + file.FileName; continue; }
                var bytes = await _uploads.DownloadImageAsync(file, cancellationToken);
                // An image of a kind the library does not show (such as HEIC) is skipped like a
                // non-image, and the session goes on.
                try { _library.AddBytes(file.FileName, bytes); }
                catch (ArgumentException ex) { StatusText = "已跳过：" + ex.Message; continue; }
                StatusText = "已收到手机上传：" + file.FileName + "（" + result.Used + "/" + result.MaxUploads + "）";
            }
        }

        private void OnLibraryChanged(object sender, EventArgs e)
        {
            Slides.Clear();
            foreach (var file in _library.Files) Slides.Add(file);
        }

        public void Dispose()
        {
            _session?.Cancel();
            _library.Changed -= OnLibraryChanged;
        }
    }
}
