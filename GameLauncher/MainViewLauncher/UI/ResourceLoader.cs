using System.Drawing;
using System.IO;
using System.Net;

namespace GameLauncher.Src.UI
{
    internal class ResourceLoader
    {
        /// <summary>
        /// 从网络加载图片，下载失败时抛出异常
        /// </summary>
        public static Image GetImageFromUri(string uri)
        {
            using (WebClient client = new WebClient())
            {
                byte[] data = client.DownloadData(uri);
                // GDI+要求图片存在期间流保持打开，所以不释放该流
                return Image.FromStream(new MemoryStream(data));
            }
        }

        /// <summary>
        /// 从本地文件加载图片；路径中的"\"换成当前系统的分隔符（Mono下Image.FromFile不识别"\"）
        /// </summary>
        public static Image GetImageFromLocal(string path)
        {
            return Image.FromFile(path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
