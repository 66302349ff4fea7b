using GameLauncher.Config;

namespace GameLauncher.Source
{
    class DownFSM
    {
        private DownState m_State;

        public DownFSM(ProgressChange _ProChange, ProgressEnd _ProEnd)
        {
            DownState tState = new Encryption(new CUserData(_ProChange, _ProEnd, "", "", "", "", "", "", ""));
            m_State = tState;
        }

        public void Action(DownState.ENUM_INPUT _Input = DownState.ENUM_INPUT.NONE)
        {
            if (null == m_State)
                return;

            DownState tPreState = m_State;
            DownState tState = m_State.Active(_Input);
            m_State = tState;

            tPreState.Exit();
        }
    }
}
