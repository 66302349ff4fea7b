/*
 * Adjusts the parent directory of a given path: one method grants the current Windows user full
 * control, and the other clears the directory's read-only attribute.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GameLauncher.Source
{
    class DirectoryControl
    {
        public static void GetAccessControl_Parent (string _Path)
        {
            // Directory.GetParent returns null for a root path, so passing a drive root fails
            // here.
            var dirInfo = new DirectoryInfo(Directory.GetParent(_Path).FullName);
            DirectorySecurity dirSecurity = dirInfo.GetAccessControl();

            // NoPropagateInherit limits the inherited rule to the directory's immediate files and
            // subfolders.
            dirSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dirInfo.SetAccessControl(dirSecurity);
        }

        public static void SetReadOnly_Parent(string _Path)
        {
            var dirInfo = new DirectoryInfo(Directory.GetParent(_Path).FullName);
            dirInfo.Attributes &= ~FileAttributes.ReadOnly;
        }
    }
}
