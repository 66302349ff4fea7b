using System.Windows.Forms;

namespace GameLauncher
{
    /// <summary>
    /// 줄이 계속 추가되는 로그 목록. 깜빡임을 막으려고 더블 버퍼를 켠다.
    /// </summary>
    public class ListViewEx : ListView
    {
        public ListViewEx()
        {
            DoubleBuffered = true;
        }
    }
}
