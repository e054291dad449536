/*
 * Tests master and slave activation managers against the log on disk. xUnit makes a new instance
 * for each test, so ManagerReset.Clear(true) runs before each test and Clear(false) after it. Work
 * done by the background register thread is observed by polling with TestSupport.WaitFor under
 * timeouts. Some tests call DeleteActivationManager to stop the threads, then inspect the
 * registration queue or run a register round by hand.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Provider.ActivationHelper;

namespace ProdRegCS.Tests
{
    public class ActivationManagerTests : IDisposable
    {
        /// <summary>
        /// Task IDs are this UUID, a dash and the REGTYPE name, as in "4C4C4544-ITDNODE".
        /// </summary>
        private const string UUID = "4C4C4544";

        public ActivationManagerTests()
        {
            ManagerReset.Clear(true);
        }

        public void Dispose()
        {
            ManagerReset.Clear(false);
        }

        /// <summary>
        /// RegisterTask only queues the task. The helper polls for up to 5 s until it appears
        /// waiting in the owner's group and returns that read-back copy, not the object passed in.
        /// </summary>
        private static BaseActivationTask RegisterAndWait(BaseActivationManager mgr, BaseActivationTask task)
        {
            mgr.RegisterTask(task);
            BaseActivationTask logged = null;
            Assert.True(TestSupport.WaitFor(() => (logged = TestSupport.FindWaiting(mgr, mgr.ActivationManagerOwnerProperty, task.TaskIDProperty)) != null, 5000));
            return logged;
        }

        [Fact]
        public void MasterStartLoadsLogDeactivatesWaitingTasksAndStartsScheduler()
        {
            BaseActivationManager first = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(first, new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            // The test relies on this reset keeping the log, so the next manager starts from the
            // ITDNODE task written above.
            ManagerReset.Clear(false);

            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            Assert.NotSame(first, mgr);
            // Once created, the master instance is returned for any owner and by the parameterless
            // overload.
            Assert.Same(mgr, MasterActivationManager.GetActivationManager());
            Assert.Same(mgr, MasterActivationManager.GetActivationManager("Other"));

            ActivationTaskGroup group = mgr.GetCurrentActivationManagerTaskGroup();
            // After a restart, the loaded daily task is switched off both in memory and in the log
            // read back.
            Assert.False(group.GetWaitingTaskByID(UUID + "-ITDNODE").IsActiveProperty);
            Assert.False(TestSupport.FindWaiting(mgr, "Service", UUID + "-ITDNODE").IsActiveProperty);
            Assert.Equal(BaseThreadObj.enumState.Running, TestSupport.Scheduler(mgr, "m_MasterActivationScheduler").ThreadStateProperty);
        }

        [Fact]
        public void RegisterTaskAddsNewGroupWithWaitingTask()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            BaseActivationTask logged = RegisterAndWait(mgr, new NormalActivationTask(UUID, REGTYPE.APP, null));

            Assert.IsType<NormalActivationTask>(logged);
            // The first registration for an owner creates that owner's group, which is the only
            // one in the log.
            Assert.Single(TestSupport.ReadGroups(mgr));
        }

        [Fact]
        public void RegisterTaskReactivatesWaitingAndSkipsFinished()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(mgr, new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            RegisterAndWait(mgr, new NormalActivationTask(UUID, REGTYPE.USB, null));

            // Finish USB and switch ITDNODE off in the log, as the master round and a restart do.
            mgr.Lock();
            // Lock, Load, change, Save and Unlock must come in this order so the register thread
            // cannot interleave a write; OnSuccess moves USB to the finished list.
            mgr.Load();
            ActivationTaskGroup group = mgr.GetCurrentActivationManagerTaskGroup();
            group.GetWaitingTaskByID(UUID + "-ITDNODE").ActiveTask(false);
            Assert.True(group.GetWaitingTaskByID(UUID + "-USB").OnSuccess(mgr));
            mgr.Save();
            mgr.Unlock();

            // USB is already finished and ITDNODE is waiting but off, so neither may add a second
            // waiting entry; ITDNODE must come back on.
            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.USB, null));
            mgr.RegisterTask(new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            Assert.True(TestSupport.WaitFor(() => TestSupport.FindWaiting(mgr, "Service", UUID + "-ITDNODE").IsActiveProperty, 5000));

            group = TestSupport.FindGroup(TestSupport.ReadGroups(mgr), "Service");
            Assert.Null(group.GetWaitingTaskByID(UUID + "-USB"));
            Assert.NotNull(group.GetFinishedTaskByID(UUID + "-USB"));
            // Only ITDNODE waits: the re-registered USB was not added back.
            Assert.Single(group.WaitingTaskListProperty);
        }

        [Fact]
        public void RegisterTaskQueuesOneTaskPerID()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(mgr, new NormalActivationTask(UUID, REGTYPE.APP, null));
            // With the register thread stopped, the queue keeps what is registered.
            mgr.DeleteActivationManager();

            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.POWER, null));
            // Same ID as the line above despite its parameter, so the queue ends with 2 entries:
            // one POWER, then USB.
            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.POWER, "other"));
            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.USB, null));

            ArrayList queued = mgr.GetRegisteringTaskList();
            Assert.Equal(2, queued.Count);
            Assert.Equal(UUID + "-POWER", ((BaseActivationTask)queued[0]).TaskIDProperty);
        }

        [Fact]
        public void RegisterTaskKeepsQueuedTasksWhileLogCannotBeRead()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(mgr, new NormalActivationTask(UUID, REGTYPE.USB, null));
            // With the threads stopped, the test runs the register rounds itself.
            mgr.DeleteActivationManager();
            mgr.RegisterTask(new NormalActivationTask(UUID, REGTYPE.APP, null));
            // The log now holds text the register round cannot read, so the round must neither
            // overwrite the file nor drop the queued APP task.
            File.WriteAllText(ManagerReset.LogPath, "not a log");

            // Run performs one register round on the test thread, which is possible because the
            // manager's own threads are stopped.
            new RegisterTaskThread(mgr).Run();
            Assert.Equal("not a log", File.ReadAllText(ManagerReset.LogPath));
            Assert.Single(mgr.GetRegisteringTaskList());

            File.Delete(ManagerReset.LogPath);
            // With no log file, the round writes a fresh log and empties the queue.
            new RegisterTaskThread(mgr).Run();
            Assert.NotNull(TestSupport.FindWaiting(mgr, "Service", UUID + "-APP"));
            Assert.Empty(mgr.GetRegisteringTaskList());
        }

        [Fact]
        public void ActiveDeactiveTaskSwitchesLoggedAndQueuedTask()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(mgr, new DailyActivationTask(UUID, REGTYPE.ITDDASH, null));

            // Switching goes through the register thread, hence the polling waits after each call.
            mgr.ActiveDeactiveTask(UUID, REGTYPE.ITDDASH, false);
            Assert.True(TestSupport.WaitFor(() => !TestSupport.FindWaiting(mgr, "Service", UUID + "-ITDDASH").IsActiveProperty, 5000));
            mgr.ActiveDeactiveTask(UUID, REGTYPE.ITDDASH, true);
            Assert.True(TestSupport.WaitFor(() => TestSupport.FindWaiting(mgr, "Service", UUID + "-ITDDASH").IsActiveProperty, 5000));

            mgr.DeleteActivationManager();
            mgr.RegisterTask(new DailyActivationTask(UUID, REGTYPE.ITDSETUP, null));
            // With the threads stopped, the switch reaches the task still waiting in the queue
            // instead of the log.
            mgr.ActiveDeactiveTask(UUID, REGTYPE.ITDSETUP, false);
            Assert.True(TestSupport.WaitFor(() => !((BaseActivationTask)mgr.GetRegisteringTaskList()[0]).IsActiveProperty, 5000));
        }

        [Fact]
        public void SlaveKeepsOwnGroupAndCountsDailyReports()
        {
            BaseActivationManager master = MasterActivationManager.GetActivationManager("Service");
            RegisterAndWait(master, new NormalActivationTask(UUID, REGTYPE.APP, null));
            ManagerReset.Clear(false);

            // The slave has its own single instance, separate from the master's.
            BaseActivationManager slave = SlaveActivationManager.GetActivationManager("Agent");
            Assert.Same(slave, SlaveActivationManager.GetActivationManager());
            BaseActivationTask logged = RegisterAndWait(slave, new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            // A new daily task has nothing pending until its first daily count.
            Assert.False(logged.ReadyToSendActivation());

            // The first round, 20 s after start, counts one pending report and saves it.
            Assert.True(TestSupport.WaitFor(() => TestSupport.FindWaiting(slave, "Agent", UUID + "-ITDNODE").ReadyToSendActivation(), 30000));
            // The slave keeps the master's Service group in the shared log while it adds and
            // updates its own Agent group.
            Assert.NotNull(TestSupport.FindWaiting(slave, "Service", UUID + "-APP"));
        }

        [Fact]
        public void DeleteStopsSchedulerAndRegisterThread()
        {
            BaseActivationManager slave = SlaveActivationManager.GetActivationManager("Agent");
            RegisterAndWait(slave, new DailyActivationTask(UUID, REGTYPE.ITDNODE, null));
            // The scheduler is captured before deletion so its state can still be polled
            // afterwards.
            BaseThreadObj scheduler = TestSupport.Scheduler(slave, "m_SlaveActivationScheduler");

            slave.DeleteActivationManager();
            slave.RegisterTask(new NormalActivationTask(UUID, REGTYPE.APP, null));

            // The scheduler ends after its start delay without a round: nothing is counted.
            Assert.True(TestSupport.WaitFor(() => scheduler.ThreadStateProperty == BaseThreadObj.enumState.Stopped, 30000));
            // No round ran, so the daily task was never counted.
            Assert.False(TestSupport.FindWaiting(slave, "Agent", UUID + "-ITDNODE").ReadyToSendActivation());
            Assert.Null(TestSupport.FindWaiting(slave, "Agent", UUID + "-APP"));
            // The APP task registered after deletion stays queued and never reaches the log.
            Assert.Single(slave.GetRegisteringTaskList());
        }
    }
}
