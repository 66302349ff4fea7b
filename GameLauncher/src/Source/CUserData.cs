/*
 * Carries the progress callbacks and the country, server, credential and path strings from state
 * to state. States keep a reference to one instance, so a change such as CGalZip.SetFilePath is
 * seen by every holder.
 */
namespace GameLauncher.Source
{
    class CUserData
    {
        public ProgressChange ProChange;
        public ProgressEnd ProEnd;
        public string Country;
        public string ftpPath;
        public string httpPath;
        public string ID;
        public string PW;
        public string DownPath;
        public string IntallPath;

        public CUserData(ProgressChange _Change, ProgressEnd _End, string _Country = "", string _ftpPath = "", string _httpPath = "", string _ID = "", string _PW = "", string _DownPath = "", string _IntallPath = "")
        {
            ProChange = _Change;
            ProEnd = _End;
            Country = _Country; 
            ftpPath = _ftpPath; 
            httpPath = _httpPath; 
            ID = _ID; 
            PW = _PW; 
            DownPath = _DownPath; 
            IntallPath = _IntallPath;  
        }
    }
}
