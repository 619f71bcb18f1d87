/*
 * Tests the player's main form end to end: each test starts a real form on a free loopback port,
 * runs it on its own STA UI thread, and talks to it as SageTV would, sending text commands over
 * short-lived TCP connections. FakeSage listeners accept the form's outbound connections and queue
 * each connection's full text as one message, so tests can assert the exact order of what the form
 * reports. Page events are injected by calling PandoraEvent on the form's thread. Dispose closes
 * the form through Invoke and joins the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SagePandoraPlayer.Tests
{
    // Drives the real MainForm as Program.Main does, and plays SageTV over TCP: one connection per message.
    public class MainFormTests : IDisposable
    {
        private readonly int m_nPort;
        private readonly MainForm m_Form;
        private readonly Thread m_UiThread;

        public MainFormTests()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the form
            // can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_nPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            m_Form = new MainForm(m_nPort);
            // Binding happens before the UI thread starts, so the port already accepts connections
            // when a test first sends.
            Assert.True(m_Form.StartListening());
            ManualResetEvent shown = new ManualResetEvent(false);
            // Subscribing before the thread starts means Shown cannot fire unobserved.
            m_Form.Shown += delegate { shown.Set(); };
            m_UiThread = new Thread(() => Application.Run(m_Form));
            // Windows Forms controls such as the WebBrowser need a single-threaded apartment.
            m_UiThread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the form never closes.
            m_UiThread.IsBackground = true;
            m_UiThread.Start();
            // Invoke needs the form's handle, so Send, PageEvent and Dispose are only usable once
            // Shown has fired.
            Assert.True(shown.WaitOne(20000));
        }

        public void Dispose()
        {
            // A test may already have closed the form, which ends Application.Run and the thread,
            // so it is not invoked a second time.
            if (m_UiThread.IsAlive)
                m_Form.Invoke((MethodInvoker)m_Form.Close);
            m_UiThread.Join(10000);
        }

        // A SageTV port: each connection the form makes to it is one message.
        private class FakeSage
        {
            private readonly TcpListener m_Listener;
            private readonly BlockingCollection<string> m_Msgs = new BlockingCollection<string>();
            public readonly int Port;

            public FakeSage(int nPort = 0)
            {
                // With port 0 a free port is chosen; a given port lets a test listen again on a
                // port that was stopped.
                m_Listener = new TcpListener(IPAddress.Any, nPort);
                m_Listener.Start();
                Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
                Thread thread = new Thread(Accept);
                thread.IsBackground = true;
                thread.Start();
            }

            private void Accept()
            {
                // Stop makes the blocked AcceptTcpClient throw, which ends this loop quietly.
                try
                {
                    while (true)
                    {
                        // ReadToEnd returns only when the form closes its end, so one queued
                        // string is the whole text of one connection; Encoding.Default matches
                        // Send.
                        using (TcpClient client = m_Listener.AcceptTcpClient())
                        using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.Default))
                            m_Msgs.Add(reader.ReadToEnd());
                    }
                }
                catch (Exception)
                { }
            }

            // SageTV exits without a Disconnect: its port no longer takes connections.
            public void Stop()
            {
                m_Listener.Stop();
            }

            public string Next(int nTimeout = 10000)
            {
                string msg;
                // Null means nothing arrived within the timeout, which the tests use to assert
                // silence.
                return m_Msgs.TryTake(out msg, nTimeout) ? msg : null;
            }
        }

        // Sends one message and waits until the form has handled it and closed the connection.
        private void Send(string msg)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", m_nPort))
            {
                Byte[] b = Encoding.Default.GetBytes(msg);
                client.GetStream().Write(b, 0, b.Length);
                client.GetStream().ReadTimeout = 20000;
                // Read returns 0 only once the form closes the connection, so this waits for the
                // message to be handled and checks that no reply bytes came back.
                Assert.Equal(0, client.GetStream().Read(b, 0, b.Length));
            }
        }

        // The page's events come in through window.external.PandoraEvent on the form's thread.
        private void PageEvent(string text)
        {
            // Invoke blocks until the handler returns, so any messages it sends precede the test's
            // next step.
            m_Form.Invoke((MethodInvoker)(() => m_Form.PandoraEvent(text)));
        }

        private FakeSage Connect()
        {
            FakeSage sage = new FakeSage();
            Send("Connect&" + sage.Port);
            return sage;
        }

        [Fact]
        public void ConnectRegistersThePortAndSendsPandoraStarted()
        {
            FakeSage sage = Connect();
            Assert.Equal("PandoraStarted", sage.Next());
        }

        [Fact]
        public void PageEventsGoToEveryPortAndLaterPortsGetTheStationAndLastEvent()
        {
            FakeSage first = Connect();
            Assert.Equal("PandoraStarted", first.Next());
            PageEvent("StationPlayed||stationName||Rock");
            PageEvent("SongPlayed||songName||Waterloo");
            Assert.Equal("StationPlayed||stationName||Rock", first.Next());
            Assert.Equal("SongPlayed||songName||Waterloo", first.Next());

            FakeSage second = Connect();
            Assert.Equal("StationPlayed||stationName||Rock", second.Next());
            Assert.Equal("SongPlayed||songName||Waterloo", second.Next());
            // A later port first gets the current station and the last event replayed, then
            // PandoraStarted.
            Assert.Equal("PandoraStarted", second.Next());

            PageEvent("StationEnded||stationName||Rock");
            Assert.Equal("StationEnded||stationName||Rock", second.Next());
            FakeSage third = Connect();
            // After StationEnded only that last event is replayed; the ended station's
            // StationPlayed is not.
            Assert.Equal("StationEnded||stationName||Rock", third.Next());
            Assert.Equal("PandoraStarted", third.Next());
        }

        [Fact]
        public void APortThatNoLongerListensIsDroppedAndTheOthersStillGetEvents()
        {
            FakeSage gone = Connect();
            FakeSage sage = Connect();
            Assert.Equal("PandoraStarted", sage.Next());
            // The form still holds this port, so its next send to it fails.
            gone.Stop();

            PageEvent("SongPlayed||songName||Waterloo");
            Assert.Equal("SongPlayed||songName||Waterloo", sage.Next());
            FakeSage back = new FakeSage(gone.Port);
            PageEvent("SongEnded||songName||Waterloo");
            Assert.Equal("SongEnded||songName||Waterloo", sage.Next());
            // A listener reopened on the dropped port gets nothing, so the port was removed rather
            // than retried.
            Assert.Null(back.Next(1000));
        }

        [Fact]
        public void DisconnectOfTheLastPortStopsEventsAndForgetsThem()
        {
            FakeSage sage = Connect();
            Assert.Equal("PandoraStarted", sage.Next());
            PageEvent("StationPlayed||stationName||Rock");
            Assert.Equal("StationPlayed||stationName||Rock", sage.Next());

            Send("Disconnect&" + sage.Port);
            // Reconnecting the same port gets no StationPlayed replay, so disconnecting the last
            // port cleared the stored events.
            Send("Connect&" + sage.Port);
            Assert.Equal("PandoraStarted", sage.Next());

            Send("Disconnect&" + sage.Port);
            PageEvent("SongPlayed||songName||Waterloo");
            // With no ports registered, page events are sent nowhere.
            Assert.Null(sage.Next(1000));
        }

        [Fact]
        public void ASecondFormOnATakenPortDoesNotListen()
        {
            // m_nPort is still bound by m_Form.
            using (MainForm second = new MainForm(m_nPort))
                Assert.False(second.StartListening());
        }

        [Fact]
        public void ClosingSendsPandoraEndedAndFreesThePort()
        {
            FakeSage sage = Connect();
            Assert.Equal("PandoraStarted", sage.Next());
            m_Form.Invoke((MethodInvoker)m_Form.Close);
            Assert.Equal("PandoraEnded", sage.Next());

            using (MainForm next = new MainForm(m_nPort))
            {
                // Binding succeeds only if closing released the port; StopListening releases it
                // again before disposal.
                Assert.True(next.StartListening());
                next.StopListening();
            }
        }

        [Fact]
        public void MistakenMessagesAreIgnored()
        {
            // A command before any port is connected must not stop later connects.
            Send("PlayStation&sh123");
            FakeSage sage = Connect();
            Assert.Equal("PandoraStarted", sage.Next());

            Send("PlayStation&sh123"); // fails here: Mono's WebBrowser loads no page
            // Port 1 was never connected, so this disconnect matches nothing and leaves the real
            // port registered.
            Send("Disconnect&1");
            Send("PlayStation&x");
            Send("Command&javascript:launchStation()");
            PageEvent("SongPlayed||songName||Waterloo");
            // The event still reaches the registered port, so none of the bad messages broke the
            // form.
            Assert.Equal("SongPlayed||songName||Waterloo", sage.Next());

            FakeSage other = Connect();
            // No station was played here, so only the last event is replayed.
            Assert.Equal("SongPlayed||songName||Waterloo", other.Next());
            Assert.Equal("PandoraStarted", other.Next());
        }
    }
}
