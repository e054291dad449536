/*
 * Covers task construction and the log format. The REGTYPE of an upgrade task comes from the
 * registry and the language code from the thread's UI culture. A daily task counts once per day,
 * and the activation URL is read through a private method. The log file holds Base64 text of
 * LocalMachine-scope DPAPI bytes wrapping versioned XML. It loads only at the matching version and
 * keeps waiting and finished tasks through a save and load.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

using MelsaVex.Helper.DataObject;
using MelsaVex.Provider.ActivationHelper;

namespace ProdRegCS.Tests
{
    public class ActivationTaskTests
    {
        private const string UUID = "4C4C4544";

        [Theory]
        [InlineData("1.5.3.1200", "UPG1517")]
        [InlineData("1.1.0", "UPG1117")]
        [InlineData("1.6", "UPG1617")]
        [InlineData("2.0", "UPG1017")]
        [InlineData(null, "UPG1017")]
        public void UpgradeTaskTakesTypeFromUpgradeFromVersion(string strVersion, string strRegType)
        {
            // Writing under HKEY_LOCAL_MACHINE needs administrator rights; CreateSubKey opens the
            // key or creates it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MelsaVex\ProdRegCS"))
            {
                // For the null row the value is removed so the lookup finds nothing; false stops
                // DeleteValue from throwing when it is already absent.
                if (strVersion == null)
                    key.DeleteValue("UpgradeFromVersion", false);
                else
                    key.SetValue("UpgradeFromVersion", strVersion);
            }
            try
            {
                // UPG1017 is replaced by the type picked from UpgradeFromVersion. For example,
                // "1.5.3.1200" gives UPG1517, while "2.0" and a missing value keep UPG1017.
                NormalActivationTask task = new NormalActivationTask(UUID, REGTYPE.UPG1017, null);
                Assert.Equal(UUID + "-" + strRegType, task.TaskIDProperty);
                Assert.Contains("<RegType>" + strRegType + "</RegType>", BaseDataObject.Serialize(task));
            }
            finally
            {
                // Removes the whole ProdRegCS key, not only this value; false means no exception
                // if it is gone.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MelsaVex\ProdRegCS", false);
            }
        }

        [Theory]
        [InlineData("de-DE", "DEU")]
        [InlineData("zh-HK", "CHT")]
        [InlineData("sv-SE", "ENU")]
        public void CurrentUILanguageMapsCultureToSupportedCode(string strCulture, string strLanguage)
        {
            // The UI culture belongs to the thread, so it is restored afterwards to keep later
            // tests on this thread unaffected.
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCulture);
                // de-DE gives DEU, zh-HK gives CHT and sv-SE gives ENU.
                Assert.Equal(strLanguage, ActivationUtility.GetCurrentUILanguage());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void DailyTaskCountsOncePerDayOnlyWhileActive()
        {
            DailyActivationTask task = new DailyActivationTask(UUID, REGTYPE.ITDNODE, null);
            Assert.False(task.ReadyToSendActivation());
            // The first count of the day returns true and makes the task ready; the second call on
            // the same day returns false.
            Assert.True(task.CalcPendingActivationCount());
            Assert.False(task.CalcPendingActivationCount());
            Assert.True(task.ReadyToSendActivation());

            // A success with no manager clears the pending count, so the task is no longer ready.
            Assert.True(task.OnSuccess(null));
            Assert.False(task.ReadyToSendActivation());

            DailyActivationTask inactive = new DailyActivationTask(UUID, REGTYPE.ITDNODE, null);
            // ActiveTask returns true only when the state changes, so the repeated false returns
            // false.
            Assert.True(inactive.ActiveTask(false));
            Assert.False(inactive.ActiveTask(false));
            // An inactive task neither counts nor becomes ready.
            Assert.False(inactive.CalcPendingActivationCount());
            Assert.False(inactive.ReadyToSendActivation());
        }

        [Theory]
        [InlineData(REGTYPE.APP, null, "APP")]
        [InlineData(REGTYPE.ITDSETUP, null, "ITDSETUP")]
        [InlineData(REGTYPE.APPLANGUAGE, "JPN", "APPJPN")]
        public void ActivationUriAppendsComponentToRootURL(REGTYPE eRegType, string strParam, string strComponent)
        {
            NormalActivationTask task = new NormalActivationTask(UUID, eRegType, strParam);
            // GetActivationUri is a non-public instance method, found by name; renaming it makes
            // getUri null and this test fail.
            MethodInfo getUri = typeof(BaseActivationTask).GetMethod("GetActivationUri", BindingFlags.NonPublic | BindingFlags.Instance);
            // The component is the REGTYPE name followed by the parameter, so APPLANGUAGE with
            // "JPN" gives "APPJPN".
            Assert.Equal("http://www.activation.example/support/go/vpro/hv17activation.htm?" + strComponent, getUri.Invoke(task, null));
        }
    }

    public class ActivationLogTests : IDisposable
    {
        public ActivationLogTests()
        {
            ManagerReset.Clear(true);
        }

        public void Dispose()
        {
            ManagerReset.Clear(false);
        }

        private static void WriteLog(string strMajor, string strMinor)
        {
            // The root carries the version as MajorVersion and MinorVersion attributes. Each
            // TaskGroup has a Name and holds WaitingTasks and FinishedTasks, with each task in an
            // element named after its class.
            string strXml = "<ActivationLog MajorVersion=\"" + strMajor + "\" MinorVersion=\"" + strMinor + "\">"
                + "<TaskGroup Name=\"Agent\"><WaitingTasks><NormalActivationTask><TaskID>A-USB</TaskID><RegType>USB</RegType></NormalActivationTask></WaitingTasks>"
                + "<FinishedTasks /></TaskGroup></ActivationLog>";
            // The XML is encoded with Encoding.Default and protected with LocalMachine scope, then
            // stored as Base64; this matches the form the manager loads.
            byte[] rawData = ProtectedData.Protect(Encoding.Default.GetBytes(strXml), null, DataProtectionScope.LocalMachine);
            File.WriteAllText(ManagerReset.LogPath, Convert.ToBase64String(rawData));
        }

        [Fact]
        public void LogOfAnotherVersionLoadsEmpty()
        {
            WriteLog("1", "7");
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            // Version 1.7 loads, and the Agent group's USB task is found.
            Assert.NotNull(TestSupport.FindWaiting(mgr, "Agent", "A-USB"));

            WriteLog("1", "6");
            // A log at version 1.6 yields no groups rather than an error.
            Assert.Empty(TestSupport.ReadGroups(mgr));
        }

        [Fact]
        public void SaveAndLoadKeepWaitingAndFinishedTasks()
        {
            BaseActivationManager mgr = MasterActivationManager.GetActivationManager("Service");
            ActivationTaskGroup group = new ActivationTaskGroup("Service");
            DailyActivationTask daily = new DailyActivationTask("B", REGTYPE.ITDNODE, null);
            // The daily task is counted and switched off so that both states must survive the save
            // and load.
            daily.CalcPendingActivationCount();
            daily.ActiveTask(false);
            NormalActivationTask language = new NormalActivationTask("B", REGTYPE.APPLANGUAGE, "KOR");
            group.WaitingTaskListProperty.Add(daily);
            group.WaitingTaskListProperty.Add(language);
            group.AddToFinishedList(new NormalActivationTask("B", REGTYPE.POWER, null));

            // Lock reports Available the first time and InUse while it is held, even for the same
            // caller.
            Assert.Equal(enumLockResult.Available, mgr.Lock());
            Assert.Equal(enumLockResult.InUse, mgr.Lock());
            // The group is added while the lock is held, so Save writes it together with the
            // groups already loaded.
            mgr.ActivationTaskGroupsProperty.Add(group);
            mgr.Save();
            mgr.Unlock();

            ActivationTaskGroup loaded = TestSupport.FindGroup(TestSupport.ReadGroups(mgr), "Service");
            // Comparing serialized XML checks every field written, not just the ID.
            Assert.Equal(BaseDataObject.Serialize(daily), BaseDataObject.Serialize(loaded.GetWaitingTaskByID("B-ITDNODE")));
            Assert.Equal(BaseDataObject.Serialize(language), BaseDataObject.Serialize(loaded.GetWaitingTaskByID("B-APPLANGUAGE")));
            // A finished task is read back as its own class, not as the base task type.
            Assert.IsType<NormalActivationTask>(loaded.GetFinishedTaskByID("B-POWER"));
        }
    }
}
