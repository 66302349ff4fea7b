using System;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using GameLauncher.Source;
using GameLauncher.Pattern;
using GameLauncher.TEXT;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;

namespace GameLauncher
{
    /// <summary>
    /// Main launcher window. Every state change arrives from DownFSM as a progress code and is
    /// applied in the handler built in Init.
    /// </summary>
    public class GersangLauncher : Form
    {
        private DownFSM m_DownFSM = null;
        /// <summary>
        /// Static, so it is shared by every instance of the form. True means exit is confirmed and
        /// FormClosing must not prompt.
        /// </summary>
        private static bool b_Exit = false;
        private ManualResetEvent m_Event;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button1_down;
        private System.Windows.Forms.Button button2_browser;
        private System.Windows.Forms.TextBox InstallPathBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Label label_readme;
        private GameLauncher.ListViewEx listViewEx1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button button3_detail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button4_exit;
        private System.Windows.Forms.Button button5_stop;
        private System.Windows.Forms.Button button6_Retry;
        private ColorProgressBar colorProgressBar1;
        private BindingSource bindingSource1;
        private GameLauncher.Custom.ImgProgressBar imgProgressBar1;

        public GersangLauncher()
        {
            InitializeComponent();

            Init();
        }

        private void Init()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

            label2.Text = "";

            // label_readme overlaps colorProgressBar1 (384,153 versus 380,154), so it is brought
            // to the front to stay visible.
            label_readme.BackColor = Color.Transparent;
            label_readme.BringToFront ();

            listViewEx1.HeaderStyle = ColumnHeaderStyle.None;

            // Starts unset. The exit paths Reset and Set it around the 2000 ms ExitDelay.
            m_Event = new ManualResetEvent(false);
            // Progress codes 101 to 109 are commands from DownFSM. Any other value is a plain
            // percentage, handled in the last branch.
            m_DownFSM = new DownFSM(
                                (object o, ProgressChangedEventArgs e) => 
                                {
                                    if ((int)DownState.ENUM_CALLBACK.INIT_COMPANY == e.ProgressPercentage) // DonwLoadLink 초기화
                                    {
                                        switch (e.UserState as string)
                                        {
                                            case "Gersang":
                                            case "GerTest":
                                                BackgroundImage = Properties.Resources.korea;
                                                break;
                                            case "Thailand":
                                                BackgroundImage = Properties.Resources.Etc;
                                                Text = "เกรทเมอร์ชานท์ Launcher";
                                                break;
                                            default:
                                                BackgroundImage = Properties.Resources.Etc;
                                                break;
                                        }

                                        button1_down.Visible = true;
                                        button2_browser.Visible = true;

                                        // Must run before GetText(7) and every later GetText,
                                        // since the texts are chosen by the region key passed
                                        // here.
                                        Singleton<GlobalText>.Instance.Init(e.UserState as string);
                                         
                                        button3_detail.Text = GetText(7);

                                        m_DownFSM.Action(DownState.ENUM_INPUT.NONE);
                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.INIT_README == e.ProgressPercentage) // 메타 파일 다운
                                    {
                                        // The count from GetProcessesByName includes this process,
                                        // so only 2 or more means another copy is running.
                                        CheckSameProgramRun();

                                        label_readme.Text = e.UserState as string;
                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.DLOG == e.ProgressPercentage) // 기본경로 
                                    {
                                        InstallPathBox.Text = e.UserState as string;
                                    }
                                
                                    else if ((int)DownState.ENUM_CALLBACK.DOWN_START == e.ProgressPercentage) // 넘어가요
                                    {
                                        // Re-enables Stop after a 2000 ms delay.
                                        StopOn();
                                    }
                                    // 진짜 다운로드
                                    else if ((int)DownState.ENUM_CALLBACK.DOWN_ING == e.ProgressPercentage)
                                    {
                                        // 이걸 comlete에 넣을 경우 Task에서 넘어오는 이벤트가 없어서 수치조작이 되지 않아.
                                        if (e.UserState != null)
                                        {
                                            // UserState is "name,percent". For "abc,42" the bar
                                            // gets 42 and the label reads GetText(3) + "abc". A
                                            // string without a comma throws on strs[1], and a
                                            // non-numeric percent throws in Convert.ToInt32.
                                            string[] strs = (e.UserState as string).Split(',');

                                            colorProgressBar1.Value = Convert.ToInt32(strs[1]);

                                            string tStr = Singleton<GlobalText>.Instance.GetText(3) + strs[0];

                                            label1.Text = tStr;

                                            // Row 0 is created once and then rewritten in place,
                                            // so this status stays a single line ahead of the
                                            // per-file rows added later.
                                            if (listViewEx1.Items.Count == 0)
                                            {
                                                listViewEx1.BeginUpdate();

                                                listViewEx1.Items.Clear();
                                                listViewEx1.Items.Add(new ListViewItem(tStr));

                                                listViewEx1.EndUpdate();
                                            }
                                            else
                                            {
                                                listViewEx1.Items[0].Text = tStr;
                                            }
                                        }
                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.DOWN_ERROR == e.ProgressPercentage) // 종료요
                                    {
                                        button4_exit.Enabled = false;
                                        button5_stop.Enabled = false;
                                        button6_Retry.Enabled = false;

                                        // Set before Application.Exit so that the FormClosing it
                                        // raises skips the prompt and goes to WaitOne.
                                        b_Exit = true;

                                        m_Event.Reset();

                                        // Exit runs on its own thread because the UI thread is
                                        // about to block in m_Event.WaitOne inside FormClosing. If
                                        // it were awaited on the UI thread, the code after
                                        // Task.Delay would wait for that blocked thread, and
                                        // m_Event would never be set.
                                        Thread exitThread = new Thread(delegate ()
                                            {
                                                Exit();
                                            });

                                        exitThread.Start();

                                        Application.Exit();
                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.DOWN_END == e.ProgressPercentage) // 다운로드 완료
                                    {
                                        button4_exit.Enabled = false;
                                        button5_stop.Enabled = false;
                                        button6_Retry.Enabled = false;

                                        // Buttons are disabled before DOWN_COMPLETE is sent; code
                                        // 109 later enables Exit again.
                                        m_DownFSM.Action(DownState.ENUM_INPUT.DOWN_COMPLETE);

                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.UNZIP_START == e.ProgressPercentage) // FSM의 정지 
                                    {
                                        // The bar goes back to 0 before the FSM is fed NONE again
                                        // after a stop.
                                        colorProgressBar1.Value = 0;

                                        m_DownFSM.Action(DownState.ENUM_INPUT.NONE);
                                    }
                                    else if ((int)DownState.ENUM_CALLBACK.UNZIP_END == e.ProgressPercentage) // 끝
                                    {
                                        string tStr = Singleton<GlobalText>.Instance.GetText(4);

                                        label1.Text = tStr;

                                        listViewEx1.BeginUpdate();                                        
                                        listViewEx1.Items.Add(new ListViewItem(tStr));
                                        listViewEx1.EndUpdate();
                                        listViewEx1.EnsureVisible(listViewEx1.Items.Count - 1);

                                        button5_stop.Enabled = false;
                                        button4_exit.Enabled = true;

                                        // 창띄워따
                                        MessageBox.Show(Singleton<GlobalText>.Instance.GetText(5));
                                    }
                                    else // FSM의 다운로드 중.. ================================================ 조금씩 조금씩 변하고 있어
                                    {
                                        // Once the bar reaches Maximum (100) it stays there; only
                                        // codes 105 and 108 move it back.
                                        if (colorProgressBar1.Value != e.ProgressPercentage && colorProgressBar1.Value != colorProgressBar1.Maximum)
                                        {
                                            colorProgressBar1.Value = e.ProgressPercentage;

                                        }

                                        if (e.UserState != null)
                                        {
                                            string uState = e.UserState as string;

                                            // A UserState that is not a string ends the handler
                                            // here, after the bar update above.
                                            if (uState == null)
                                                return;

                                            // GetFileName returns "" for an empty string or a path
                                            // ending in a separator, and those add no row.
                                            string fName = Path.GetFileName(uState);

                                            if (fName.Length > 0)
                                            {
                                                string tStr = Singleton<GlobalText>.Instance.GetText(6) + fName;

                                                label1.Text = tStr;

                                                listViewEx1.BeginUpdate();
                                                // Each finished file appends one row marked " -
                                                // 100%"; rows are never removed.
                                                listViewEx1.Items.Add(new ListViewItem(tStr + " - 100%"));
                                                listViewEx1.EndUpdate();
                                                listViewEx1.EnsureVisible(listViewEx1.Items.Count - 1);
                                            }                                            
                                        }
                                    } // else
                                }, // ProgressChange
                                (object o, AsyncCompletedEventArgs e) =>
                                {
                                    // ProgressEnd
                                }
                                ); // DownFSM


            // FSM 초기 인풋
            m_DownFSM.Action(DownState.ENUM_INPUT.NONE);
        }

        public string GetText(int _Idx)
        {
            return Singleton<GlobalText>.Instance.GetText(_Idx);
        }

        private void CheckSameProgramRun()
        {
            Process[] procs = Process.GetProcessesByName("GameLauncher");
            if (1 < procs.Length)
            {
                MessageBox.Show(GetText(10), "Error");
                // Environment.Exit ends the process without raising FormClosing, so no exit prompt
                // is shown.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// CheckInstallPath first copies the text box into InstallPathText, so the FSM sees the
        /// current path when it handles CHECK_INSTALLPATH.
        /// </summary>
        private void button1_down_Click(object sender, EventArgs e)
        {
            // 추가
            CheckInstallPath();

            label_readme.Visible = false;

            button1_down.Visible = false;
            button2_browser.Visible = false;

            InstallPathBox.Visible = false;

          
            colorProgressBar1.Visible = true;
            button3_detail.Visible = true;
            button4_exit.Visible = true;
            button5_stop.Visible = true;
            button6_Retry.Visible = true;
            //------------------------------
            label1.Visible = true;
            label1.Text = " ";

            m_DownFSM.Action(DownState.ENUM_INPUT.NONE);
        }

        /// <summary>
        /// Folder choice is left to the FSM, and the chosen path comes back through progress code
        /// 103.
        /// </summary>
        private void button2_browser_Click(object sender, EventArgs e)
        {
            m_DownFSM.Action(DownState.ENUM_INPUT.FOLDER_BROWSER);
        }
        private void button3_detail_Click(object sender, EventArgs e)
        {
            button3_detail.Visible = false;

            listViewEx1.Visible = true;
        }

        /* Stop Button */
        private void Button5_stop_Click(object sender, EventArgs e)
        {
            // Disabled at once so a second click cannot send STOP twice. Retry is enabled only
            // after RetryOn's 2000 ms delay.
            button5_stop.Enabled = false;

            m_DownFSM.Action(DownState.ENUM_INPUT.STOP);

            RetryOn();
        }

        /// <summary>
        /// async void so the click handler returns at once. Called from the UI thread, the code
        /// after the await resumes there, so setting Enabled is allowed.
        /// </summary>
        private async void RetryOn()
        {
            await RetryOnDelay();
        }
        private async Task RetryOnDelay()
        {
            await Task.Delay(2000);

            // 이거 하기 싫음 WebClient, 다운로드 파일 강제 종료하는 부분을 못 찾겠어

            // 강제 가비지 수집
            GC.Collect();

            // 종료자 호출 대기
            GC.WaitForPendingFinalizers();
            //──────────

            button6_Retry.Enabled = true;
        }


        /* Retry Button */
        private void button6_Retry_Click(object sender, EventArgs e)
        {
            // Retry is disabled now, and Stop comes back after StopOn's 2000 ms delay.
            button6_Retry.Enabled = false;

            m_DownFSM.Action(DownState.ENUM_INPUT.NONE);

            StopOn();
        }

        private async void StopOn()
        {
            await StopOnDelay();
        }

        // 지연시간이 발생하면 무조건 async로 시작도 async로 해야한다. 아니면 동기로 하던가

        private async Task StopOnDelay()
        {
            await Task.Delay(2000);

            // 이거 하기 싫음 WebClient, 다운로드 파일 강제 종료하는 부분을 못 찾겠어

            // 강제 가비지 수집
            GC.Collect();

            // 종료자 호출 대기
            GC.WaitForPendingFinalizers();
            //──────────


            button5_stop.Enabled = true;
        }

        /// <summary>
        /// Started from a plain thread with no synchronization context, so the code after the
        /// await, including m_Event.Set, continues on a thread-pool thread.
        /// </summary>
        private async void Exit()
        {
            await ExitDelay();
        }

        private async Task ExitDelay()
        {
            await Task.Delay(2000);

            // 이거 하기 싫음 WebClient, 다운로드 파일 강제 종료하는 부분을 못 찾겠어

            // 강제 가비지 수집
            GC.Collect();

            // 종료자 호출 대기
            GC.WaitForPendingFinalizers();
            //──────────



            // Event 상태 
            m_Event.Set();
        }

        /* Button4:Exit */
        private void button4_exit_Click(object sender, EventArgs e)
        {
            // Raised before the prompt so that the FormClosing raised by Application.Exit skips a
            // second prompt. By then m_Event is already set, and its WaitOne returns at once.
            b_Exit = true;

            // Reset so the WaitOne below waits about 2000 ms for ExitDelay to set it.
            m_Event.Reset();

            if (DialogResult.Yes == MessageBox.Show(GetText(8), GetText(9), MessageBoxButtons.YesNo))
            {                
                m_DownFSM.Action(DownState.ENUM_INPUT.STOP);

                // The UI thread blocks in m_Event.WaitOne below, so the delay and the Set must
                // finish on another thread.
                Thread exitThread = new Thread(delegate ()
                {
                    Exit();
                });

                exitThread.Start();
            }
            else
            {
                // Setting the event and clearing the flag means a later close asks again and a
                // later WaitOne does not hang.
                m_Event.Set();

                b_Exit = false;

                return;
            }

            m_Event.WaitOne();

            Application.Exit();
        }

        // 프로그램 마치기
        private void GersangLauncher_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Prompts only when no exit is confirmed yet. After button4_exit_Click or progress
            // code 106, b_Exit is true and the handler goes straight to the wait.
            if (false == b_Exit)
            {
                m_Event.Reset();

                if (DialogResult.Yes == MessageBox.Show(GetText(8), GetText(9), MessageBoxButtons.YesNo))
                {
                    b_Exit = true;

                    m_DownFSM.Action(DownState.ENUM_INPUT.STOP);

                    Thread exitThread = new Thread(delegate ()
                    {
                        Exit();
                    });

                    exitThread.Start();                    
                }
                else
                {
                    // Cancelling keeps the window open, and the return skips the wait and
                    // Application.Exit below.
                    e.Cancel = true;

                    m_Event.Set();

                    b_Exit = false;

                    return;
                }
            }
            

            m_Event.WaitOne();
            // Inside the FormClosing raised by Application.Exit itself, calling it again recurses
            // without end on Mono (stack overflow).
            if (CloseReason.ApplicationExitCall != e.CloseReason)
                Application.Exit();
        }

        private void TestProgressBar()
        {
            timer1 = new System.Windows.Forms.Timer();

            timer1.Enabled = true;

            timer1.Tick += new System.EventHandler(timer1_Tick);

            imgProgressBar1.Visible = true;
            colorProgressBar1.Visible = true;
        }

        /// <summary>
        /// Both bars wrap to their start once they reach Maximum, so the animation loops.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            colorProgressBar1.PerformStep();

            if (colorProgressBar1.Value == colorProgressBar1.Maximum)
            {
                colorProgressBar1.Value = colorProgressBar1.Minimum;
            }

            imgProgressBar1.Value = imgProgressBar1.Value + 1;

            if (imgProgressBar1.Value == imgProgressBar1.Maximum)
            {
                imgProgressBar1.Value = 0;
            }
        }


        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void InitDownLoadLinkList()
        {
            string[] DownLoadLinks = new String[6];
            DownLoadLinks[0] = "Korea";
            DownLoadLinks[1] = "Korea-Test";
            DownLoadLinks[2] = "America";
            DownLoadLinks[3] = "Taiwan";
            DownLoadLinks[4] = "Hongkong";
            DownLoadLinks[5] = "Indonesia";
            comboBox2.Items.AddRange(DownLoadLinks);

            comboBox2.SelectedIndex = 0;   
            comboBox2.Enabled = true;
            comboBox2.Visible = false;
        }

        private void GersangLauncher_Load(object sender, EventArgs e)
        {
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Size = new Size(816, 489);
        }

        private void CheckInstallPath()
        {
            // 추가
            Singleton<InstallPathText>.Instance.installPath = InstallPathBox.Text;
            // ---

            m_DownFSM.Action(DownState.ENUM_INPUT.CHECK_INSTALLPATH);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GersangLauncher));
            this.button1_down = new System.Windows.Forms.Button();
            this.button2_browser = new System.Windows.Forms.Button();
            this.InstallPathBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label_readme = new System.Windows.Forms.Label();
            this.button3_detail = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.button4_exit = new System.Windows.Forms.Button();
            this.button5_stop = new System.Windows.Forms.Button();
            this.button6_Retry = new System.Windows.Forms.Button();
            this.bindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.colorProgressBar1 = new GameLauncher.ColorProgressBar();
            this.imgProgressBar1 = new GameLauncher.Custom.ImgProgressBar();
            this.listViewEx1 = new GameLauncher.ListViewEx();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).BeginInit();
            this.SuspendLayout();
            // 
            // button1_down
            // 
            this.button1_down.BackColor = System.Drawing.SystemColors.ControlText;
            this.button1_down.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button1_down.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button1_down.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button1_down.FlatAppearance.BorderSize = 0;
            this.button1_down.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button1_down.ForeColor = System.Drawing.SystemColors.Menu;
            this.button1_down.Location = new System.Drawing.Point(658, 371);
            this.button1_down.Name = "button1_down";
            this.button1_down.Size = new System.Drawing.Size(110, 25);
            this.button1_down.TabIndex = 2;
            this.button1_down.Text = "D o w n";
            this.button1_down.UseVisualStyleBackColor = false;
            this.button1_down.Visible = false;
            this.button1_down.Click += new System.EventHandler(this.button1_down_Click);
            // 
            // button2_browser
            // 
            this.button2_browser.BackColor = System.Drawing.Color.Transparent;
            this.button2_browser.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button2_browser.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button2_browser.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button2_browser.FlatAppearance.BorderSize = 0;
            this.button2_browser.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button2_browser.ForeColor = System.Drawing.SystemColors.Window;
            this.button2_browser.Location = new System.Drawing.Point(658, 259);
            this.button2_browser.Name = "button2_browser";
            this.button2_browser.Size = new System.Drawing.Size(110, 25);
            this.button2_browser.TabIndex = 3;
            this.button2_browser.Text = "Browse..";
            this.button2_browser.UseVisualStyleBackColor = false;
            this.button2_browser.Visible = false;
            this.button2_browser.Click += new System.EventHandler(this.button2_browser_Click);
            // 
            // InstallPathBox
            // 
            this.InstallPathBox.BackColor = System.Drawing.SystemColors.WindowText;
            this.InstallPathBox.ForeColor = System.Drawing.SystemColors.Window;
            this.InstallPathBox.Location = new System.Drawing.Point(380, 261);
            this.InstallPathBox.Name = "InstallPathBox";
            this.InstallPathBox.Size = new System.Drawing.Size(264, 21);
            this.InstallPathBox.TabIndex = 6;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(22, 354);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 12);
            this.label2.TabIndex = 7;
            this.label2.Text = "철수 매롱";
            this.label2.Visible = false;
            // 
            // comboBox2
            // 
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Location = new System.Drawing.Point(648, 25);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(131, 20);
            this.comboBox2.TabIndex = 8;
            this.comboBox2.Visible = false;
            this.comboBox2.SelectedIndexChanged += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            // 
            // label_readme
            // 
            this.label_readme.AutoSize = true;
            this.label_readme.BackColor = System.Drawing.Color.Transparent;
            this.label_readme.ForeColor = System.Drawing.SystemColors.Window;
            this.label_readme.Location = new System.Drawing.Point(384, 153);
            this.label_readme.Name = "label_readme";
            this.label_readme.Size = new System.Drawing.Size(81, 12);
            this.label_readme.TabIndex = 9;
            this.label_readme.Text = "label_readme";
            // 
            // button3_detail
            // 
            this.button3_detail.BackColor = System.Drawing.SystemColors.ControlText;
            this.button3_detail.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button3_detail.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button3_detail.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button3_detail.FlatAppearance.BorderSize = 0;
            this.button3_detail.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button3_detail.ForeColor = System.Drawing.SystemColors.Window;
            this.button3_detail.Location = new System.Drawing.Point(380, 183);
            this.button3_detail.Name = "button3_detail";
            this.button3_detail.Size = new System.Drawing.Size(110, 25);
            this.button3_detail.TabIndex = 11;
            this.button3_detail.Text = "자 세 히";
            this.button3_detail.UseVisualStyleBackColor = false;
            this.button3_detail.Visible = false;
            this.button3_detail.Click += new System.EventHandler(this.button3_detail_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.ForeColor = System.Drawing.Color.YellowGreen;
            this.label1.Location = new System.Drawing.Point(384, 127);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 12);
            this.label1.TabIndex = 12;
            this.label1.Text = "label1";
            this.label1.Visible = false;
            // 
            // button4_exit
            // 
            this.button4_exit.BackColor = System.Drawing.SystemColors.ControlText;
            this.button4_exit.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button4_exit.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button4_exit.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button4_exit.FlatAppearance.BorderSize = 0;
            this.button4_exit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button4_exit.ForeColor = System.Drawing.SystemColors.Menu;
            this.button4_exit.Location = new System.Drawing.Point(658, 372);
            this.button4_exit.Name = "button4_exit";
            this.button4_exit.Size = new System.Drawing.Size(110, 25);
            this.button4_exit.TabIndex = 13;
            this.button4_exit.Text = "E x i t";
            this.button4_exit.UseVisualStyleBackColor = false;
            this.button4_exit.Visible = false;
            this.button4_exit.Click += new System.EventHandler(this.button4_exit_Click);
            // 
            // button5_stop
            // 
            this.button5_stop.BackColor = System.Drawing.SystemColors.ControlText;
            this.button5_stop.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button5_stop.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button5_stop.Enabled = false;
            this.button5_stop.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button5_stop.FlatAppearance.BorderSize = 0;
            this.button5_stop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button5_stop.ForeColor = System.Drawing.SystemColors.Menu;
            this.button5_stop.Location = new System.Drawing.Point(520, 372);
            this.button5_stop.Name = "button5_stop";
            this.button5_stop.Size = new System.Drawing.Size(110, 25);
            this.button5_stop.TabIndex = 14;
            this.button5_stop.Text = "S t o p";
            this.button5_stop.UseVisualStyleBackColor = false;
            this.button5_stop.Visible = false;
            this.button5_stop.Click += new System.EventHandler(this.Button5_stop_Click);
            // 
            // button6_Retry
            // 
            this.button6_Retry.BackColor = System.Drawing.SystemColors.ControlText;
            this.button6_Retry.BackgroundImage = global::GameLauncher.Properties.Resources.btImg;
            this.button6_Retry.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.button6_Retry.Enabled = false;
            this.button6_Retry.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.button6_Retry.FlatAppearance.BorderSize = 0;
            this.button6_Retry.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button6_Retry.ForeColor = System.Drawing.SystemColors.Window;
            this.button6_Retry.Location = new System.Drawing.Point(380, 372);
            this.button6_Retry.Name = "button6_Retry";
            this.button6_Retry.Size = new System.Drawing.Size(110, 25);
            this.button6_Retry.TabIndex = 15;
            this.button6_Retry.Text = "R e t r y";
            this.button6_Retry.UseVisualStyleBackColor = false;
            this.button6_Retry.Visible = false;
            this.button6_Retry.Click += new System.EventHandler(this.button6_Retry_Click);
            // 
            // colorProgressBar1
            // 
            this.colorProgressBar1.BarColor = System.Drawing.Color.FromArgb(((int)(((byte)(41)))), ((int)(((byte)(97)))), ((int)(((byte)(150)))));
            this.colorProgressBar1.BorderColor = System.Drawing.Color.Black;
            this.colorProgressBar1.FillStyle = GameLauncher.ColorProgressBar.FillStyles.Solid;
            this.colorProgressBar1.ForeColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.colorProgressBar1.Location = new System.Drawing.Point(380, 154);
            this.colorProgressBar1.Maximum = 100;
            this.colorProgressBar1.Minimum = 0;
            this.colorProgressBar1.Name = "colorProgressBar1";
            this.colorProgressBar1.Size = new System.Drawing.Size(388, 23);
            this.colorProgressBar1.Step = 1;
            this.colorProgressBar1.TabIndex = 16;
            this.colorProgressBar1.Value = 0;
            this.colorProgressBar1.Visible = false;
            // 
            // imgProgressBar1
            // 
            this.imgProgressBar1.BackgroundImage = global::GameLauncher.Properties.Resources.korea;
            this.imgProgressBar1.Enabled = false;
            this.imgProgressBar1.Location = new System.Drawing.Point(24, 25);
            this.imgProgressBar1.Name = "imgProgressBar1";
            this.imgProgressBar1.ProgressbarImage = global::GameLauncher.Properties.Resources._500;
            this.imgProgressBar1.Size = new System.Drawing.Size(359, 24);
            this.imgProgressBar1.TabIndex = 17;
            this.imgProgressBar1.Text = "imgProgressBar1";
            this.imgProgressBar1.Visible = false;
            // 
            // listViewEx1
            // 
            this.listViewEx1.BackColor = System.Drawing.SystemColors.Desktop;
            this.listViewEx1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader2});
            this.listViewEx1.ForeColor = System.Drawing.Color.YellowGreen;
            this.listViewEx1.HideSelection = false;
            this.listViewEx1.Location = new System.Drawing.Point(380, 197);
            this.listViewEx1.Name = "listViewEx1";
            this.listViewEx1.Size = new System.Drawing.Size(388, 166);
            this.listViewEx1.TabIndex = 10;
            this.listViewEx1.UseCompatibleStateImageBehavior = false;
            this.listViewEx1.View = System.Windows.Forms.View.Details;
            this.listViewEx1.Visible = false;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Width = 381;
            // 
            // GersangLauncher
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.label_readme);
            this.Controls.Add(this.colorProgressBar1);
            this.Controls.Add(this.imgProgressBar1);
            this.Controls.Add(this.button6_Retry);
            this.Controls.Add(this.button5_stop);
            this.Controls.Add(this.button4_exit);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button3_detail);
            this.Controls.Add(this.comboBox2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.InstallPathBox);
            this.Controls.Add(this.button2_browser);
            this.Controls.Add(this.button1_down);
            this.Controls.Add(this.listViewEx1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "GersangLauncher";
            this.Text = "GersangLauncher";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GersangLauncher_FormClosing);
            this.Load += new System.EventHandler(this.GersangLauncher_Load);
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }



 



    }


}
