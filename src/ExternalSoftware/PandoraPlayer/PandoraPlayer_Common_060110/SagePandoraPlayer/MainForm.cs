/*
 * Hosts the Pandora web player in this form and lets other local processes drive it over TCP. A
 * background thread accepts one loopback connection at a time, reads one '&'-separated message and
 * hands it to the UI thread. There HandleIncomingMessage registers listener ports, loads or
 * unloads two WebBrowser controls, calls injected script functions, or sends key messages to the
 * embedded player windows. After songBrowser's first real page load, EVENTS_SCRIPT is injected
 * into it, and that script reports player events through window.external to PandoraEvent. Each
 * event is pushed over a fresh TCP connection to every registered port, and the current station
 * event and the last event are kept so a newly connected listener can be brought up to date.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SagePandoraPlayer
{
    /// <summary>
    /// ComVisible is required because songBrowser.ObjectForScripting is set to this form, which
    /// lets the injected script call PandoraEvent through window.external.
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    [ComVisible(true)]
    public class MainForm : Form
    {
        #region Constant Strings

        private const string PLAYER_URL = "http://www.pandora.com";
        /// <summary>
        /// Loaded in songBrowser, the browser that receives EVENTS_SCRIPT; playerBrowser is docked
        /// over it.
        /// </summary>
        private const string SONG_URL = "http://www.pandora.com/music/artist/abba";
        
        // Actual script
        private const string EVENTS_SCRIPT =
 @"function hookEvents() {Pandora.setEventHandler(""SongPlayed"", function(songData) {write(""SongPlayed"", songData);});Pandora.setEventHandler(""SongPaused"", function(songData) {write(""SongPaused"", songData);});Pandora.setEventHandler(""SongEnded"", function(songData) {write(""SongEnded"", songData);});Pandora.setEventHandler(""StationPlayed"", function(stationData) {write(""StationPlayed"", stationData);});Pandora.setEventHandler(""StationEnded"", function(stationData) {write(""StationEnded"", stationData);});Pandora.setEventHandler(""PandoraStarted"", function() {write(""PandoraStarted"", null);});Pandora.setEventHandler(""PandoraEnded"", function() {write(""PandoraEnded"", null);});Pandora.setEventHandler(""EventsError"", function() {write(""EventsError"");});}" +
 @"function write(eventName, data) {var text = eventName + ""||"";if (data) {var items = [];for (var n in data) {items.push(n + ""||"" + data[n]);}text += items.join(""||"");}window.external.PandoraEvent( text);}" +
 @"function playStation(id) {Pandora.launchStationFromId( id);}" +
 @"function playQuickMix(id) {Pandora.launchQuickMixFromId( id);}" +
 @"function bookmarkArtist(id) {BookmarkManager.addBookmark(BookmarkManager.BOOKMARK_TYPE_PROFILE_ARTIST, id);}" +
 @"function bookmarkSong(id) {BookmarkManager.addBookmark(BookmarkManager.BOOKMARK_TYPE_PROFILE_TRACK, id);}" +
 @"function createStation(id) {Pandora.launchStationFromMusicId(id);}";

        // For sending keys to Pandora client, need to use SendMessage and have it actually send to Flash window and not to web browser.
        const int WM_KEYDOWN = 0x100;
        const int WM_KEYUP = 0x101;
        private const int VK_SPACE = 0x20;
        const int VK_RIGHT = 0x27;
        const int VK_PLUS = 0x6B;
        const int VK_MINUS = 0x6D;
        const int VK_DOWN = 0x28;
        const int VK_UP = 0x26;
        const int VK_SHIFT = 0x10;
        [DllImport("User32.dll")]
        public static extern int FindWindowEx(int hwndParent, int hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("User32.dll")]
        public static extern int SetForegroundWindow(int hWnd);
        [DllImport("User32.dll")]
        public static extern int BringWindowToTop(int hwnd);
        [DllImport("User32.dll")]
        public static extern int SetActiveWindow(int hwnd);
        [DllImport("User32.dll")]
        public static extern int GetClassName(int hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        /// <summary>
        /// Takes a plain Delegate; GetFlashWindowHandles passes a Callback that is only needed
        /// while this synchronous enumeration runs.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool EnumChildWindows(int hWndParent, Delegate lpEnumFunc, int lParam);
        [DllImport("User32.dll")]
        public static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);

        #endregion

        private System.ComponentModel.IContainer components;
        private Label label1;
        private WebBrowser playerBrowser;
        private WebBrowser songBrowser;

        /// <summary>
        /// Loop flag for ListenThread: the thread sets it when it starts and StopListening clears
        /// it.
        /// </summary>
        private bool m_bListen;
        TcpListener m_Listener;
        /// <summary>
        /// Boxed int ports of connected listeners, added by Connect and removed by Disconnect or
        /// when a connection to them is refused.
        /// </summary>
        ArrayList m_Ports = new ArrayList();
        Thread m_Thread;
        int m_nPort;
        /// <summary>
        /// Becomes true only once the event script has been hooked in
        /// songBrowser_DocumentCompleted, and false again when the last listener disconnects; while
        /// it is false, every Connect reloads the player.
        /// </summary>
        bool m_bConnected;
        /// <summary>
        /// Replayed to each newly connected listener; both are cleared when the last listener
        /// leaves.
        /// </summary>
        string m_LastEvent = "";
        string m_StationEvent = "";
        /// <summary>
        /// Rebuilt by GetFlashWindowHandles before every key send, so it only holds the handles
        /// found by the latest enumeration.
        /// </summary>
        private static ArrayList flashHandles = new ArrayList(5);

        public MainForm(int nPort)
        {
            InitializeComponent();
            m_nPort = nPort;
            // Bound here so the listener thread can Invoke it on the UI thread through
            // ReceiveNetMsg.
            m_MsgDelegate = HandleIncomingMessage;
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the status label is created here; the two browsers are created later by LoadPlayer.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(33, 37);
            this.label1.Name = "label1";
            this.label1.Size = new Size(132, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Waiting for a connection...";
            this.label1.Click += new EventHandler(this.label1_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(897, 630);
            this.Controls.Add(this.label1);
            this.Name = "MainForm";
            this.Text = "Pandora Player for SageTV";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        public bool StartListening()
        {
            try
            {
                // Binds only to the loopback address, so only processes on this machine can
                // connect.
                m_Listener = new TcpListener(IPAddress.Loopback, m_nPort);
                m_Listener.Start();
            }
            catch
            {
                // A bind failure, such as the port already being in use, is reported to Main as
                // false.
                return false;
            }
            m_Thread = new Thread(ListenThread);
            m_Thread.Priority = ThreadPriority.Lowest;
            // A background thread does not keep the process alive after the form closes.
            m_Thread.IsBackground = true;

            m_Thread.Start();

            return true;
        }

        /// <summary>
        /// Each connection carries one message: a single Receive into a buffer of ReceiveBufferSize
        /// bytes is decoded and handled, then the socket is closed. Errors on one connection are
        /// swallowed so the loop keeps going. The outer catch ends the thread once AcceptSocket
        /// throws after the listener is stopped.
        /// </summary>
        private void ListenThread()
        {
            m_bListen = true;
            try
            {
                while (m_bListen)
                {
                    Socket socket = m_Listener.AcceptSocket();
                    try
                    {
                        Byte[] b = new Byte[socket.ReceiveBufferSize];
                        int i = socket.Receive(b);
                        // Encoding.Default matches the encoding SendMsgToAllListeners uses for
                        // outgoing messages.
                        String rcvString = System.Text.Encoding.Default.GetString(b, 0, i);
                        ReceiveNetMsg(rcvString);
                    }
                    catch (Exception)
                    { }
                    socket.Close();
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// The flag is cleared first; stopping the listener then unblocks AcceptSocket, and the
        /// thread is aborted only if it is still alive.
        /// </summary>
        public void StopListening()
        {
            m_bListen = false;

            if (this.m_Listener != null)
            {
                m_Listener.Stop();
                m_Listener = null;
            }
            if (this.m_Thread != null && this.m_Thread.IsAlive)
            {
                this.m_Thread.Abort();
                this.m_Thread = null;
            }
        }

        /// <summary>
        /// Opens a new connection to each registered port for every message. When connecting to a
        /// port throws SocketException, that port is dropped. For example, with ports [5000, 5001],
        /// if 5000 refuses it is removed, i goes from 0 to -1 and then back to 0, so 5001, now at
        /// index 0, is still tried.
        /// </summary>
        private void SendMsgToAllListeners(string s)
        {
            for (int i = 0; i < m_Ports.Count; i++)
            {
                TcpClient client;
                try
                {
                    client = new TcpClient("", (int)m_Ports[i]);
                }
                catch (SocketException)
                {
                    m_Ports.RemoveAt(i--);
                    continue;
                }
                Byte[] b = System.Text.Encoding.Default.GetBytes(s);

                client.GetStream().Write(b, 0, b.Length);
                client.Close();
            }
        }

        #region Message Handling
        private delegate void HandleMsg();
        HandleMsg m_MsgDelegate;

        /// <summary>
        /// Runs on the listener thread. Invoke blocks until the UI thread has handled m_Msg, so the
        /// single listener thread cannot overwrite m_Msg before it is read.
        /// </summary>
        public void ReceiveNetMsg(string sMessage)
        {
            m_Msg = sMessage;
            Invoke(m_MsgDelegate);
        }

        string m_Msg = "";
        private void HandleIncomingMessage()
        {
            // A message is a command name, optionally followed by '&' and an argument; for example
            // "Connect&5000" gives ["Connect", "5000"], and any later parts are ignored.
            string[] parts = m_Msg.Split('&');

            if (parts.Length < 1)
            {
                return;
            }

            switch (parts[0])
            {
                // The station event is replayed before the last event, so a new listener learns
                // the current station before the latest song event. A Connect with no valid port
                // still reaches the load branch below.
                case "Connect":
                    int nConnectPort;
                    if (parts.Length > 1 && int.TryParse(parts[1], out nConnectPort))
                    {
                        if (!m_Ports.Contains(nConnectPort))
                            m_Ports.Add(nConnectPort);
                        if (m_StationEvent != "")
                            SendMsgToAllListeners(m_StationEvent);
                        if (m_LastEvent != "")
                            SendMsgToAllListeners(m_LastEvent);
                    }
                    // PandoraStarted goes to the ports registered so far, including the one just
                    // added.
                    if (!m_bConnected)
                    {
                        SendMsgToAllListeners("PandoraStarted");
                        LoadPlayer();
                    }
                    break;
                // When the last port leaves, all cached state is reset, so the next Connect
                // reloads the player and re-injects the script.
                case "Disconnect":
                    int nDisconnectPort;
                    if (parts.Length > 1 && int.TryParse(parts[1], out nDisconnectPort))
                    {
                        m_Ports.Remove(nDisconnectPort);
                        if (m_Ports.Count == 0)
                        {
                            m_bConnected = false;
                            m_LastEvent = "";
                            m_StationEvent = "";
                            UnloadPlayer();
                        }
                    }
                    break;
                case "PlayStation":
                    if (parts.Length > 1)
                        PlayStation(parts[1]);
                    break;

                // This is here to catch the javascript UI messages from Pandora Radio.
                //   --- For example, the Flash has to be the focus window in order to use the Pandora keyboard shortcuts.
                case "Command":
                    // Expects a javascript: URL that carries the id in single quotes; for example
                    // "javascript:x_ARTIST('123')" splits into ["javascript:x_ARTIST(", "123",
                    // ")"], and "123" is passed on. The substrings are tested in the order
                    // _ARTIST, _TRACK, launchStation.
                    if (parts.Length > 1 && parts[1].StartsWith("javascript:"))
                    {
                        string[] commandParts = parts[1].Split('\'');

                        if (commandParts.Length < 2 || songBrowser == null)
                            break;

                        if (commandParts[0].IndexOf("_ARTIST") >= 0)
                            songBrowser.Document.InvokeScript("bookmarkArtist", new object[] { commandParts[1] });
                        else if (commandParts[0].IndexOf("_TRACK") >= 0)
                            songBrowser.Document.InvokeScript("bookmarkSong", new object[] { commandParts[1] });
                        else if (commandParts[0].IndexOf("launchStation") >= 0)
                            songBrowser.Document.InvokeScript("createStation", new object[] { commandParts[1] });
                    }
                    break;
                // Each playback command becomes a key press that SendMessage delivers straight to
                // the player windows.
                case "PlayPause":
                    SendKeyToPlayer(VK_SPACE);
                    break;
                case "Skip":
                    SendKeyToPlayer(VK_RIGHT);
                    break;
                case "ThumbsUp":
                    SendKeyToPlayer(VK_PLUS);
                    break;
                case "ThumbsDown":
                    SendKeyToPlayer(VK_MINUS);
                    break;
                case "VolumeUp":
                    SendKeyToPlayer(VK_UP);
                    break;
                case "VolumeDown":
                    SendKeyToPlayer(VK_DOWN);
                    break;
                // VolumeMax and VolumeMute send the up or down key with Shift held.
                case "VolumeMax":
                    SendShiftKeyToPlayer(VK_UP);
                    break;
                case "VolumeMute":
                    SendShiftKeyToPlayer(VK_DOWN);
                    break;
                case "FocusSage":
                {
                    // First focus here then after short delay focus on SageTV.  For some reason this helps get around
                    // focus issues with a Vista/Win7 box running the Direct version.
                    SetForegroundWindow(this.Handle.ToInt32());
                    // This blocks the UI thread, and through Invoke the listener thread too, for
                    // one second.
                    Thread.Sleep(1000);

                    // Default to Sage process name
                    Process pSage = FindProcess("SageTV");
                    if (pSage != null)
                    {
                        // Setting foreground window again for SageTV.
                        SetForegroundWindow(pSage.MainWindowHandle.ToInt32());
                    }
                    break;
                }
                case "FocusClient":
                {
                    SetForegroundWindow(this.Handle.ToInt32());
                    Thread.Sleep(1000);

                    Process pFocus = FindProcess("SageTVClient");
                    if (pFocus != null)
                    {
                        SetForegroundWindow(pFocus.MainWindowHandle.ToInt32());
                    }
                    break;
                }
            }
        }

        #endregion

        #region Player Functions
        /// <summary>
        /// Creates the browsers only on the first call. songBrowser is added first, and
        /// playerBrowser is then docked to fill the form and brought to the front, which covers it.
        /// Every call navigates both browsers again, which in turn triggers script injection
        /// through DocumentCompleted.
        /// </summary>
        private void LoadPlayer()
        {
            if (songBrowser == null)
            {
                // Load the .Net web browsers
                playerBrowser = new WebBrowser();
                songBrowser = new WebBrowser();
                Controls.Add(songBrowser);
                playerBrowser.Dock = DockStyle.Fill;
                Controls.Add(playerBrowser);
                playerBrowser.BringToFront();

                // Set event handlers
                songBrowser.DocumentCompleted += songBrowser_DocumentCompleted;
                songBrowser.ObjectForScripting = this;

                // Suppress script errors
                playerBrowser.ScriptErrorsSuppressed = true;
                songBrowser.ScriptErrorsSuppressed = true;
            }

            // Navigate to URL's
            playerBrowser.Navigate(PLAYER_URL);
            songBrowser.Navigate(SONG_URL);
            playerBrowser.Visible = true;
            songBrowser.Visible = true;
        }

        /// <summary>
        /// Assumes LoadPlayer has already created the browsers. The controls are kept and only
        /// navigated away; songBrowser_DocumentCompleted ignores about:blank, so no script is
        /// injected here.
        /// </summary>
        private void UnloadPlayer()
        {
            playerBrowser.Navigate("about:blank");
            playerBrowser.DocumentText = "<html><body>Waiting for connection...</body></html>";
            songBrowser.Navigate("about:blank");
        }

        // Station play handler
        public void PlayStation(string sId)
        {
            // Make sure the browser is loaded
            if (songBrowser != null && sId.Length >= 2)
            {
                object[] args = new object[] { sId.Substring(2) };
                if (sId.StartsWith("sh"))      //Station
                    songBrowser.Document.InvokeScript("playStation", args);
                else if (sId.StartsWith("qm")) //QuickMix
                    songBrowser.Document.InvokeScript("playQuickMix", args);
            }
        }

        /// <summary>
        /// Runs only for the first non-blank page completed while not connected. It adds
        /// EVENTS_SCRIPT as a script element, calls hookEvents to register the Pandora event
        /// handlers, and then swallows script errors through Window_Error.
        /// </summary>
        protected void songBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (!m_bConnected && e.Url.ToString() != "about:blank")
            {
                m_bConnected = true;
                // Created hook up script
                var scriptElement = songBrowser.Document.CreateElement("script");
                scriptElement.SetAttribute("type", "text/javascript");
                scriptElement.SetAttribute("text", EVENTS_SCRIPT);
                songBrowser.Document.Body.AppendChild(scriptElement);
                songBrowser.Document.InvokeScript("hookEvents");
                songBrowser.Document.Window.Error += new HtmlElementErrorEventHandler(Window_Error);
            }
        }

        protected void Window_Error(object sender, HtmlElementErrorEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Called by the injected write() function with "Name||key||value||...", for example
        /// "SongPlayed||a||1" for data {a: 1}. A StationPlayed event is kept until a StationEnded
        /// event clears it, every event becomes m_LastEvent, and each one is broadcast.
        /// </summary>
        public void PandoraEvent(string sEvent)
        {
            if (sEvent.StartsWith("StationPlayed"))
                m_StationEvent = sEvent;
            else if (sEvent.StartsWith("StationEnded"))
                m_StationEvent = "";
            m_LastEvent = sEvent;
            SendMsgToAllListeners(sEvent);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Listeners are told first, while their ports are still registered.
            SendMsgToAllListeners("PandoraEnded");
            StopListening();
        }

        /// <summary>
        /// Finds the player windows again on each call and sends each one a key down followed by a
        /// key up; if none are found, nothing is sent.
        /// </summary>
        private void SendKeyToPlayer(int keyId)
        {
            GetFlashWindowHandles();
            for (int i = 0; i < flashHandles.Count; i++)
            {
                SendMessage((int)flashHandles[i], WM_KEYDOWN, keyId, 0);
                SendMessage((int)flashHandles[i], WM_KEYUP, keyId, 0);
            }
        }

        private void SendShiftKeyToPlayer(int keyId)
        {
            GetFlashWindowHandles();
            for (int i = 0; i < flashHandles.Count; i++)
            {
                // Shift is pressed before the key and released after it, so the player sees a
                // Shift-modified key.
                SendMessage((int)flashHandles[i], WM_KEYDOWN, VK_SHIFT, 0);
                SendMessage((int)flashHandles[i], WM_KEYDOWN, keyId, 0);
                SendMessage((int)flashHandles[i], WM_KEYUP, keyId, 0);
                SendMessage((int)flashHandles[i], WM_KEYUP, VK_SHIFT, 0);
            }
        }

        private void GetFlashWindowHandles()
        {
            flashHandles.Clear();
            // EnumChildWindows goes through every descendant window of the form, so player windows
            // nested inside the browsers are found as well.
            EnumChildWindows(Handle.ToInt32(), new Callback(EnumCallback), 0);
        }

        private delegate int Callback(int hWnd, int lParam);

        private int EnumCallback(int hWnd, int lParam)
        {
            // The class name is read into a buffer of at most 50 characters before the exact
            // comparison.
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(50);
            GetClassName(hWnd, strBuilder, 50);
            if (strBuilder.ToString() == "MacromediaFlashPlayerActiveX")
                flashHandles.Add(hWnd);
            // Returning nonzero continues the enumeration, so every matching window is collected.
            return 1;
        }

        private Process FindProcess(string sName)
        {
            Process[] p = Process.GetProcessesByName(sName);
            if (p.Length > 0)
                return p[0];
            else
                return null;
        }

        #endregion

        // This is here to trigger MessageHandler if SageBrowser is not sending messages.
        private void label1_Click(object sender, EventArgs e)
        {
            // No port follows, so nothing is added to m_Ports and only the load branch of Connect
            // runs; this call is made directly on the UI thread without Invoke.
            m_Msg = "Connect";
            HandleIncomingMessage();
        }
    }
}
