// 替身：Debian 的 Mono 里没有 Microsoft.VisualBasic，这里只有 Files.ReMakeThePath 用到的 RenameFile，
// 只复制到测试程序旁边；Windows 上用框架自带的程序集。
using System.IO;

namespace Microsoft.VisualBasic.Devices
{
    public class ServerComputer
    {
        public MyServices.FileSystemProxy FileSystem { get; } = new MyServices.FileSystemProxy();
    }

    public class Computer : ServerComputer
    {
    }
}

namespace Microsoft.VisualBasic.MyServices
{
    public class FileSystemProxy
    {
        // newName 只是文件名，文件留在原目录
        public void RenameFile(string file, string newName)
        {
            // Unlike the real method, a newName containing a path isn't rejected.
            File.Move(file, Path.Combine(Path.GetDirectoryName(file), newName));
        }
    }
}
