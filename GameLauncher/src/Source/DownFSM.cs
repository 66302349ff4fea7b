/*
 * Drives a chain of DownState objects. It starts from an Encryption state whose CUserData holds
 * only the two callbacks and empty strings.
 */
using GameLauncher.Config;

namespace GameLauncher.Source
{
    class DownFSM
    {
        private DownState m_State;

        public DownFSM(ProgressChange _ProChange, ProgressEnd _ProEnd)
        {
            m_State = new Encryption(new CUserData(_ProChange, _ProEnd, "", "", "", "", "", "", ""));
        }

        public void Action(DownState.ENUM_INPUT _Input = DownState.ENUM_INPUT.NONE)
        {
            if (null == m_State)
                return;

            DownState tPreState = m_State;
            m_State = m_State.Active(_Input);

            // Exit runs on the previous state even when Active returned that same object.
            tPreState.Exit();
        }
    }
}
