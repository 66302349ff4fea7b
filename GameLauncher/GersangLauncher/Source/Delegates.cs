using System.ComponentModel;

namespace GameLauncher.Source
{
    // 상태(DownState)가 폼으로 보내는 진행 코드와 작업 종료 알림
    delegate void ProgressChange(object sender, ProgressChangedEventArgs e);
    delegate void ProgressEnd(object sender, AsyncCompletedEventArgs e);
}
