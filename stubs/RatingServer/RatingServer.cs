// Stand-in for the shogi rating site: serves /p/reating/reating_ncv and reating_ncv_all on
// 127.0.0.1 from FOLDER/reating_ncv.txt and reating_ncv_all.txt (UTF-8 on disk) as Shift_JIS.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class RatingServer
    {
        // RatingServer.exe PORT FOLDER
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("http://127.0.0.1:" + args[0] + "/p/reating/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, string folder)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    string file = Path.Combine(folder, Path.GetFileName(path) + ".txt");
                    if ((path == "/p/reating/reating_ncv" || path == "/p/reating/reating_ncv_all") && File.Exists(file))
                    {
                        byte[] body = Encoding.GetEncoding("shift_jis").GetBytes(File.ReadAllText(file, Encoding.UTF8));
                        context.Response.ContentType = "text/plain; charset=Shift_JIS";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
