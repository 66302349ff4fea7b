/*
 * Shapes of the CRC manifest JSON: a list of archives, each naming a zip and the files it restores
 * with their expected CRC strings.
 */
namespace GameLauncher
{
    public class CrcManifest
    {
        public Archive[] archives { get; set; }
    }

    public class Archive
    {
        public string zip { get; set; }
        public PatchFile[] files { get; set; }
    }

    public class PatchFile
    {
        public string path { get; set; }
        public string crc { get; set; }
    }
}
