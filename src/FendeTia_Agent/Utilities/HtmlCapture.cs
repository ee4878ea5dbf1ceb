/*
 * Renders a local HTML file to JPEG-encoded bytes using a lazily created, never-shown WebView2
 * control that is shared through a single instance. Capture blocks its caller by pumping Windows
 * Forms messages until _isCompleted is set. On the first call it first waits until the browser
 * finishes initializing, then it waits until the navigation-completed handler has taken the
 * screenshot. That handler sizes the control to the page content scaled by screen DPI and
 * accessibility text scale, captures the page through the DevTools protocol, and stores the result
 * in _imageData, which Capture returns. The flag and the image field are instance state shared by
 * every call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Lorvolin.LuminousPlanner.Common;
using static Lorvolin.LuminousPlanner.Controls.WinAPI;

namespace Lorvolin.LuminousPlanner.Agent.Utilities
{
    /// <summary>
    /// HTMLキャプチャ
    /// </summary>
    public class HtmlCapture
    {
        /// <summary>
        /// インスタンス
        /// </summary>
        private static HtmlCapture _instance = null;
        /// <summary>
        /// WebView2
        /// </summary>
        private WebView2 _browser = null;
        /// <summary>
        /// 処理完了フラグ 
        /// </summary>
        private bool _isCompleted = false;
        /// <summary>
        /// 画像データ
        /// </summary>
        private byte[] _imageData = null;

        /// <summary>
        /// シングルトン
        /// </summary>
        public static HtmlCapture Instance
        {
            // The instance is created on first access without locking.
            get
            {
                if (_instance == null)
                {
                    _instance = new HtmlCapture();
                }
                return _instance;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private HtmlCapture()
        {
        }

        /// <summary>
        /// キャプチャ
        /// </summary>
        /// <param name="htmlFile">HTMLファイル</param>
        /// <returns>キャプチャ結果</returns>
        public byte[] Capture(string htmlFile)
        {
            // 初期化
            if (_browser == null)
            {
                // The 100x100 size is only a starting size; each capture resizes the control to
                // the page content.
                _browser = new WebView2() { Width = 100, Height = 100 };
                // Both handlers are attached before initialization starts. The initialization
                // handler is what ends the first wait below.
                _browser.CoreWebView2InitializationCompleted += BrowserInitializationCompleted;
                _browser.NavigationCompleted += BrowserNavigationCompleted;

                // Initialize is async void, so it returns at its first await. The DoEvents loop
                // then keeps pumping messages until the initialization event or the catch block
                // sets the flag.
                DoEvents(() =>
                {
                    Initialize();
                });
            }

            // Cleared before each navigation so the returned bytes belong only to this capture.
            _imageData = null;
            DoEvents(() =>
            {
                // The wait ends when the finally block of BrowserNavigationCompleted sets the
                // flag, after the screenshot has been stored or the failure logged.
                _browser.CoreWebView2.Navigate(htmlFile);
            });

            return _imageData;
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            // Only the control is released and the instance stays. A later Capture builds a new
            // control because _browser is null.
            _browser?.Dispose();
            _browser = null;
        }

        /// <summary>
        /// 指定したムメソッド待ちの間も処理を行う
        /// </summary>
        /// <param name="action">対象メソッド</param>
        private void DoEvents(Action action)
        {
            // The flag is reset before the action runs, so a completion raised synchronously
            // inside the action still ends the loop.
            _isCompleted = false;
            action.Invoke();

            // Application.DoEvents processes pending messages so the WebView2 callbacks can run on
            // this same thread, and the 1 ms sleep keeps the loop from spinning at full CPU. The
            // loop returns only once a handler sets the flag.
            while (!_isCompleted)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        private async void Initialize()
        {
            try
            {
                // NOTE OutOfMemoryExceptionの原因の1つ
                // Cacheフォルダを共有すると大量の画像が保持されたままになるっぽい対応としてWebViewのキャッシュ保存場所を作業フォルダにする
                var folder = StorageManager.Instance.GetSubFolder("WebViewCache");
                // The second argument is the user data folder, so browser data lives in the
                // per-process work folder that StorageManager.Delete removes on exit.
                var environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
                await _browser.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error("WebView2の初期化に失敗しました。", ex);
                // On failure the initialization event may never arrive, so the flag is set here to
                // end the wait in Capture.
                _isCompleted = true;
            }
        }

        /// <summary>
        /// WebView初期化完了イベント
        /// </summary>
        private void BrowserInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            _isCompleted = true;
        }

        /// <summary>
        /// WebView 画面表示完了イベント
        /// </summary>
        private async void BrowserNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Windowsの拡大率を取得する
                var displayScale = 1.0;
                var dc = IntPtr.Zero;
                try
                {
                    dc = GetDC(IntPtr.Zero);
                    var dpiX = GetDeviceCaps(dc, 88 /* LOGPIXELSX */);
                    if (dpiX != 0)
                    {
                        // LOGPIXELSX is the horizontal logical DPI, compared against the 96 DPI
                        // baseline. For example, 144 DPI gives a scale of 1.5.
                        displayScale = dpiX / 96.0;
                    }

                    // アクセシビリティの拡大縮小を反映させる
                    using (RegistryKey accessibility = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility"))
                    {
                        var a11yResize = 1.0;
                        // TextScaleFactor is a percentage. A missing key or value gives an empty
                        // string, which keeps the factor at 1.0. For example, 125 becomes 1.25 and
                        // turns a 1.5 DPI scale into 1.875.
                        var a11yResizeValue = Convert.ToString(accessibility?.GetValue("TextScaleFactor"));
                        if (!string.IsNullOrEmpty(a11yResizeValue))
                        {
                            if (Double.TryParse(a11yResizeValue, out a11yResize))
                            {
                                a11yResize = a11yResize / 100.0;
                            }
                            else
                            {
                                // TryParse sets its out value to 0 on failure, so the factor is
                                // restored to 1.0 to avoid a zero scale.
                                a11yResize = 1.0;
                            }
                        }

                        // 補正
                        displayScale *= a11yResize;
                    }
                }
                finally
                {
                    if (dc != IntPtr.Zero)
                    {
                        // The device context is released in finally even when reading the registry
                        // throws.
                        _ = ReleaseDC(IntPtr.Zero, dc);
                    }
                }

                Size contentSize = await GetContentSize();

                // 拡大率を反映させたサイズに変更
                _browser.Width = (int)Math.Ceiling(contentSize.Width * displayScale);
                _browser.Height = (int)Math.Ceiling(contentSize.Height * displayScale);

                // The clip uses the unscaled content size with scale 1, so the screenshot covers
                // the page at its CSS size.
                var data = new JObject()
                {
                    { "format", "png" },
                    { "quality" ,100 },
                    { "clip" ,
                        new JObject()
                        {
                            { "x", 0},
                            { "y", 0},
                            {  "width", contentSize.Width},
                            { "height", contentSize.Height},
                            { "scale", 1 }
                        }
                    }
                };

                var base64Data = await _browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", data.ToString(Newtonsoft.Json.Formatting.None));
                // The DevTools result is a JSON object whose data property holds the PNG image as
                // Base64.
                var captureImage = (string)JObject.Parse(base64Data)["data"];

                // Base64から画像生成
                using (var destImage = new Bitmap(contentSize.Width, contentSize.Height))
                {
                    using (var stream = new WrappedStream(new MemoryStream(Convert.FromBase64String(captureImage))))
                    using (var srcImage = Image.FromStream(stream))
                    using (var g = Graphics.FromImage(destImage))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(srcImage, 0, 0, contentSize.Width, contentSize.Height);
                    }

                    // Bitmapをメモリストリームに保存する
                    using (var stream = new WrappedStream(new MemoryStream()))
                    {
                        // Finds the JPEG encoder by MIME type, so the bytes handed to the caller
                        // are JPEG rather than the PNG returned by DevTools.
                        ImageCodecInfo jpegCodec = null;
                        foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                        {
                            if (codec.MimeType == "image/jpeg")
                            {
                                jpegCodec = codec;
                                break;
                            }
                        }

                        var encoderParams = new EncoderParameters(1);
                        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 100L);

                        // 解像度を200dpi に指定する
                        destImage.SetResolution(200, 200);

                        destImage.Save(stream, jpegCodec, encoderParams);
                        _imageData = stream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error("HTMLキャプチャに失敗しました。", ex);
                // A null result is what the command handler treats as a failed capture.
                _imageData = null;
            }
            finally
            {
                // Set in finally so the wait in Capture always ends once this handler has run,
                // whether it succeeded or not.
                _isCompleted = true;
            }
        }

        /// <summary>
        /// コンテンツサイズを取得
        /// </summary>
        private async Task<Size> GetContentSize()
        {
            // HTMLの表示領域の高さを取得する
            string sizeW = await _browser.ExecuteScriptAsync("document.body.getBoundingClientRect().width");
            string sizeH = await _browser.ExecuteScriptAsync("document.body.getBoundingClientRect().height");

            var result = new Size();
            // ExecuteScriptAsync returns JSON text. A plain number parses directly; anything
            // unparsable leaves that dimension at 0.
            if (Double.TryParse(sizeW, out double w))
            {
                result.Width = (int)Math.Ceiling(w);
            }
            if (Double.TryParse(sizeH, out double h))
            {
                result.Height = (int)Math.Ceiling(h);
            }

            return result;
        }
    }
}
