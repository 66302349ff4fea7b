using System.IO;

namespace GameLauncher.Src.Core.Util
{
    class FileUtil
    {
        //写入文本文件（覆盖原内容）
        public static void WriteFileText(string path, string text)
        {
            File.WriteAllText(path, text);
        }
    }
}
