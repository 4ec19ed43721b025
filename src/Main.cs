/*
 * Fills the window with a WebView2 that loads a configured page and gives that page's script a
 * MainForm host object, through which it can minimize, exit or join a SignalR hub. Hub messages
 * then call the page's Publish or UnPublish functions on the UI thread. Construction also fetches
 * the online course ids, starts a local HttpListener that answers every request with a fixed page,
 * and starts one background loop per course that keeps copying that course's image from object
 * storage into the site's images folder. All addresses and paths come from the static
 * AppSettings.webconfig, so it must be set before Main is first used.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanriZo.Play.Win
{
    public partial class Main : Form
    {
        private WebView2 webview;
        private List<Int64> courseIdList = new List<Int64>();
        /// <summary>
        /// When WebSitePath is missing this becomes "", so images are saved under "\images", the
        /// root of the current drive.
        /// </summary>
        private static string webSitePath = AppSettings.webconfig["WebSitePath"]??"";
        /// <summary>
        /// Used as the HttpListener prefix, so it must be a valid prefix ending in "/", or adding
        /// it throws.
        /// </summary>
        private static string listenAddress = AppSettings.webconfig["Listener:Address"];
        /// <summary>
        /// Replaced on each JoinSignalr call, and read by the Reconnecting handler that call
        /// registers.
        /// </summary>
        public static HubConnection hubConnection;
        public Main()
        {
            InitializeComponent();
            // OpenLiveWindow is async void, so the constructor goes on before the host object is
            // registered, and GetCourseIdList then makes a blocking HTTP request on the UI thread.
            OpenLiveWindow();
            GetCourseIdList();
        }

        public async void OpenLiveWindow()
        {
            string playurl = AppSettings.webconfig["PlayVueUrl"];
            webview = new WebView2();
            webview.Source = new Uri(playurl);
            webview.Dock = DockStyle.Fill;//自动对齐父窗口模式，fill为两个方向的对齐
            // Added first: CoreWebView2 is created only once the control has a handle.
            Controls.Add(webview);
            // AddHostObjectAsync waits until CoreWebView2 exists, so the subscription on the next
            // line never meets a null CoreWebView2.
            await AddHostObjectAsync("winform", new MainForm(this));
            
            webview.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
        }


        private void CoreWebView2_PermissionRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only microphone requests are granted here; every other permission kind keeps its
            // default state.
            if (e.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone)
            {
                e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
            }
        }


        /// <summary>
        /// js交互
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <param name="rawObject"></param>
        public async Task AddHostObjectAsync<T>(string name, T rawObject)
        {
            await WebViewHandle(async() =>
            {
                // The object is registered before regWinform() runs, so the page's regWinform
                // function can reach the "winform" host object.
                webview.CoreWebView2.AddHostObjectToScript(name, rawObject);
                await webview.ExecuteScriptAsync("regWinform()"); 
            });
        }

        /// <summary>
        /// 等待对象加载完毕再处理
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        private async Task WebViewHandle(Func<Task> action)
        {
            // Polls every 500 ms until CoreWebView2 exists, waits 500 ms more, then calls itself
            // once; that second call finds it set and runs the action.
            if (webview.CoreWebView2 == null)
            {
                while (webview.CoreWebView2 == null)
                    await Task.Delay(500);

                await Task.Delay(500);

                await WebViewHandle(action);
                return;
            }

            // Both branches run the action on the calling thread, and wait for it.
            if (this.InvokeRequired)
            {
                await action.Invoke();
                return;
            }
            await action.Invoke();
        }

        #region
        public void GetCourseIdList()
        {
            try
            {
                // Reset first so that, unless the reply has code 200, the list stays empty and no
                // download loops start.
                courseIdList=new List<Int64>();
                var result = RequestHelper.HttpRequest(AppSettings.webconfig["PullSeewoUrl"] + "/api/course/GetCourseIdsOnline", "", "GET", "");
                // The reply is read dynamically, so a reply without a code or data member throws a
                // RuntimeBinderException, which the catch below reports.
                dynamic obj = JsonConvert.DeserializeObject(result);
                if (obj.code.ToString() == "200")
                {
                    courseIdList = JsonConvert.DeserializeObject<List<Int64>>(obj.data.ToString());
                }

                // StartDownLoad has no await, so it runs to its end right here after scheduling
                // its background tasks; a failed request skips this call entirely.
                StartDownLoad();//开始启动下载程序
            }
            catch (Exception ex)
            {
                MessageBox.Show("网络或服务器不可用，请联系管理员检查");
                Notify.SendText("异常：" + ex.Message);
            }
        }

        public async Task StartDownLoad()
        {
            Notify.SendText("启动了：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // For example, WebSitePath "D:\site" gives "D:\site\images", created if it does not
            // exist.
            string saveImgPath = webSitePath+ "\\images";
            if (!System.IO.Directory.Exists(saveImgPath))
            {
                System.IO.Directory.CreateDirectory(saveImgPath);
            }
            try
            {
                // The listener starts on the thread pool, so an exception from StartWebServer
                // stays in this task and is not caught below.
                var tryStartWeb = Task.Run(() => { StartWebServer(); });
                foreach (var courseId in courseIdList)
                {
                    var down = Task.Run(async () =>
                    {
                        Notify.SendText("进入下载图片");
                        while (true)
                        {
                            await DownImgAsync(string.Format("{0}\\images\\course_{1}.jpg", webSitePath, courseId), string.Format("https://{0}:{1}/{2}/course_{3}.jpg", AppSettings.webconfig["Minio:MonioIp"], AppSettings.webconfig["Minio:EndPoint"], AppSettings.webconfig["Minio:BukectName"], courseId));
                            // Each course image is fetched again 2 seconds after the previous
                            // attempt ends, replacing the saved file.
                            await Task.Delay(2000);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Only errors raised while scheduling tasks arrive here; errors inside the tasks
                // do not.
                Notify.SendText("异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 搭建一个web服务器用于承载链接
        /// </summary>
        private void StartWebServer()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(listenAddress);
            listener.Start();
            Notify.SendText("Web server running at " + listenAddress);

            // One work item serves every request in turn; GetContext blocks that pool thread until
            // a request arrives.
            ThreadPool.QueueUserWorkItem(async (o) =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();

                    HttpListenerResponse response = context.Response;

                    // 构建响应文本
                    // Every path gets this same fixed page.
                    string responseString = "<html><title>My Web Server</title></head><body><h1>Welcome to my web server!</h1></body></html>";

                    // 设置响应内容并发逻辑
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                    // The length is set before the body is written, so the response is sent with a
                    // Content-Length header instead of chunked.
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.OutputStream.Close();
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// 异步下载图片方法
        /// </summary>
        /// <param name="imageUrl">图片的URL地址</param>
        /// <param name="filePath">本地存储路径</param>
        public async Task DownImgAsync(string filePath, string imageUrl)
        {
            // Each call makes and disposes its own HttpClient, so with one call per course every 2
            // seconds a new client is created each time.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    // EnsureSuccessStatusCode throws on a non-2xx status, which skips the write,
                    // so the old file on disk is kept.
                    using (HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(imageUrl))
                    {
                        // 确保下载成功，否则抛出异常
                        httpResponseMessage.EnsureSuccessStatusCode();

                        // The whole body is buffered first, so the file is opened only once the
                        // download has fully succeeded.
                        byte[] data = await httpResponseMessage.Content.ReadAsByteArrayAsync();

                        // FileMode.Create truncates any existing file, so each successful download
                        // replaces the image as a whole.
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            await fileStream.WriteAsync(data, 0, data.Length);
                        }
                        Console.WriteLine("文件已保存: " + filePath);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only written to the console and never rethrown, so the caller's
                    // loop keeps running.
                    Console.WriteLine("文件下载失败: " + ex.Message);
                }
            }
        }
        #endregion

        public async Task<bool> JoinSignalr(string signalrUrl, string token)
        {
            try
            {
                // The token is sent as a Bearer Authorization header on the connection's HTTP
                // requests.
                hubConnection = new HubConnectionBuilder().WithUrl(signalrUrl, (x) =>
               {
                   x.Headers.Add("Authorization", "Bearer " + token);
               }).WithAutomaticReconnect(new RetryPolicy()).Build();

                hubConnection.Closed += async (error) =>
                {
                    Notify.SendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " SignalR教室希沃端掉线：" + error?.Message);
                };
                hubConnection.Reconnecting += async error =>
                {
                    Notify.SendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " SignalR重连中：" + error.Message + "\r\n" + error.Source);
                    // Waits 0 to 4 seconds, since the upper bound of Next is exclusive, then
                    // starts again if the automatic reconnect has stopped.
                    await Task.Delay(new Random().Next(0, 5) * 1000);
                    if (hubConnection.State == HubConnectionState.Disconnected)
                        await hubConnection.StartAsync();
                };
                hubConnection.Reconnected += async cid =>
                {
                    Notify.SendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 重连成功：" + cid);
                };
                await hubConnection.StartAsync();
                // If the connection is not Connected after StartAsync, false is returned and no
                // hub handlers are registered.
                if (hubConnection.State != HubConnectionState.Connected)
                {
                    return false;
                }
                else
                {
                    // Both handlers take no arguments and are matched to hub messages by these
                    // method names.
                    hubConnection.On("ClassChat", ClassChatAsync);
                    hubConnection.On("ClassEndChat", ClassEndChatAsync);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Notify.SendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex.Message);
                return false;
            }
        }

        public void ClassChatAsync()
        {
            // Hub callbacks come off the UI thread, so Invoke runs the script on the thread that
            // owns the WebView2; the script's result is not awaited.
            this.Invoke(new Action(() =>
            {
                webview.ExecuteScriptAsync("Publish();");
            }));
        }

        public void ClassEndChatAsync()
        {
            this.Invoke(new Action(() =>
            {
                webview.ExecuteScriptAsync("UnPublish();");
            }));
        }

        /// <summary>
        /// 最小化窗口
        /// </summary>
        public void Minimized()
        {
            // Called from page script through MainForm.
            base.WindowState = FormWindowState.Minimized;
        }

        //退出应用
        public void Exit()
        {
            Application.Exit();
        }
    }
    /// <summary>
    /// 此类为交互类，是程序与网页进行交互的类
    /// </summary>
    [ComVisible(true)]
    public class MainForm
    {

        /// <summary>
        /// Set once in the constructor; every member passes its call through to this form.
        /// </summary>
        private Main _form;

        public MainForm(Main form)
        {
            _form = form;
        }

        public void Minimized()
        {
            _form.Minimized();
        }

        //退出应用
        public void Exit()
        {
            _form.Exit();
        }

        public async Task<bool> JoinSignalr(string signalrUrl, string token)
        {
            // The page's script gets the result of Main.JoinSignalr: true only once the hub is
            // connected and both handlers are registered.
            return await _form.JoinSignalr(signalrUrl, token);
        }
    }
}
