/*
 * Tests the activation manager, the page registrator and the base worker thread against the
 * activation server log named by ACTIVATION_SERVER_LOG. Activation tests queue tasks into task
 * groups and trigger a send. They then check two things: the groups reloaded from the log file
 * under its lock, and the new lines in the server log. The registrator test expects true when a
 * page completes and false when no server answers. The thread test checks that each Start or
 * Wakeup gives one Run round, that Wakeup does nothing while stopped, and that a restart calls
 * OnStart again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Provider.ActivationHelper;
using ISBURegistrator = MelsaVex.Provider.ConfigProvider.ISBURegistrator;

namespace ProdRegCS.Tests
{
    /// <summary>
    /// Runs with the stand-ins of stubs/with-stubs.sh: the activation site and the browser engine.
    /// </summary>
    public class SendActivationTests : IDisposable
    {
        /// <summary>
        /// Task IDs are this prefix plus "-" and the registration type name, as in UUID + "-APP"
        /// below.
        /// </summary>
        private const string UUID = "4C4C4544";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins with no shared manager
        /// and with the log file deleted.
        /// </summary>
        public SendActivationTests()
        {
            ManagerReset.Clear(true);
        }

        public void Dispose()
        {
            // Drops the shared manager but keeps the log file.
            ManagerReset.Clear(false);
        }

        private static string[] ServerLines()
        {
            string strLog = Environment.GetEnvironmentVariable("ACTIVATION_SERVER_LOG");
            Assert.False(string.IsNullOrEmpty(strLog), "run under stubs/with-stubs.sh");
            return File.ReadAllLines(strLog);
        }

        [Fact]
        public void ActivationNowSendsReadyTasksOfEveryGroup()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            ActivationTaskGroup agent = new ActivationTaskGroup("Agent");
            agent.WaitingTaskListProperty.Add(new NormalActivationTask(UUID, REGTYPE.USB, null));
            // Loading the groups first means Save writes the Agent group alongside the groups
            // already in the log file.
            TestSupport.ReadGroups(mgr);
            mgr.Lock();
            mgr.ActivationTaskGroupsProperty.Add(agent);
            mgr.Save();
            mgr.Unlock();

            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.APP, null));
            mgr.RegisterTask(new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.APPLANGUAGE, "KOR"));
            // All three Service registrations must reach the log file as waiting before the send
            // starts.
            Assert.True(TestSupport.WaitFor(() => TestSupport.CountWaiting(mgr, "Service") == 3, 5000));
            // Only server lines written after this count are checked below.
            int nSeen = ServerLines().Length;

            mgr.ActivationNow();
            // ITDNODE is sent but stays waiting and reports not ready, so the count falls from 3
            // to 1.
            Assert.True(TestSupport.WaitFor(() => TestSupport.CountWaiting(mgr, "Service") == 1, 60000));

            ActivationTaskGroup service = TestSupport.FindGroup(TestSupport.ReadGroups(mgr), "Service");
            Assert.NotNull(service.GetFinishedTaskByID(UUID + "-APP"));
            Assert.NotNull(service.GetFinishedTaskByID(UUID + "-APPLANGUAGE"));
            Assert.False(service.GetWaitingTaskByID(UUID + "-ITDNODE").ReadyToSendActivation());
            Assert.NotNull(TestSupport.FindGroup(TestSupport.ReadGroups(mgr), "Agent").GetFinishedTaskByID(UUID + "-USB"));

            // The lines are sorted because the test does not fix the send order across groups; the
            // APPLANGUAGE task with "KOR" is logged as APPKOR.
            string[] sent = ServerLines().Skip(nSeen).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "registered APP", "registered APPKOR", "registered ITDNODE", "registered USB" }, sent);
        }

        [Fact]
        public void SBURegisterReportsWhetherThePageCompleted()
        {
            bool bSite = false;
            bool bNoServer = true;
            // The registrator is created and used only inside this thread, which is set to STA
            // before Start, as .NET requires.
            Thread sta = new Thread(() =>
            {
                ISBURegistrator registrator = new ISBURegistrator();
                bSite = registrator.SBURegister(ActivationUtility.m_strRootURL + "POWER");
                // Nothing is expected to answer on loopback port 9, so the page never completes.
                bNoServer = registrator.SBURegister("http://127.0.0.1:9/");
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join();

            Assert.True(bSite);
            Assert.False(bNoServer);
            Assert.Contains("registered POWER", ServerLines());
        }
    }

    public class BaseThreadObjTests
    {
        private class CountingThread : BaseThreadObj
        {
            public int m_nStarts;
            public int m_nRounds;

            /// <summary>
            /// With -1 the test expects no round after the first until Wakeup.
            /// </summary>
            public CountingThread() : base(-1)
            {
            }

            public override void OnStart()
            {
                m_nStarts++;
            }

            public override void Run()
            {
                m_nRounds++;
            }
        }

        [Fact]
        public void RoundsFollowWakeupAndStoppedThreadStartsAgain()
        {
            CountingThread thread = new CountingThread();
            Assert.Equal(BaseThreadObj.enumState.Stopped, thread.ThreadStateProperty);
            thread.Start();
            Assert.True(TestSupport.WaitFor(() => thread.m_nRounds == 1, 2000));
            // Confirms that no second round runs without a Wakeup.
            Thread.Sleep(300);
            Assert.Equal(1, thread.m_nRounds);

            thread.Wakeup();
            Assert.True(TestSupport.WaitFor(() => thread.m_nRounds == 2, 2000));

            thread.Stop(2000);
            Assert.Equal(BaseThreadObj.enumState.Stopped, thread.ThreadStateProperty);
            // A Wakeup on a stopped thread must not run a round.
            thread.Wakeup();
            Thread.Sleep(300);
            Assert.Equal(2, thread.m_nRounds);

            thread.Start();
            Assert.True(TestSupport.WaitFor(() => thread.m_nRounds == 3, 2000));
            // The restart ran OnStart a second time.
            Assert.Equal(2, thread.m_nStarts);
            thread.Stop(BaseThreadObj.enumStopType.Forced);
        }
    }
}
