/*
 * Starts component registrations on separate STA threads and records each outcome in a nullable
 * activation flag. StartActivation reads the flag for the requested REGTYPE from
 * ActivationSettings and decides whether to register. A null flag means no attempt is recorded,
 * and it is acted on only when bRetry is false. A false flag means a recorded failure, and it is
 * acted on only when bRetry is true. Each private launcher starts a thread whose procedure calls
 * ISBURegistrator.RegComponent and writes the returned bool back to that flag, so the flag is
 * unchanged right after StartActivation returns.
 */
using System;
using System.Threading;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Utility;
using MelsaVex.Provider.ConfigProvider;

namespace MelsaVex.Provider.ActivationHelper
{
    public class ActivationHelper
    {
        /// <summary>
        /// A flag that is already true is never registered again in either mode. For example, a
        /// first call with bRetry false and IsPowerActivated null starts POWER registration. If
        /// RegComponent returns false, the flag becomes false, so a later call with bRetry true
        /// starts it again; once it is true, nothing runs. Values with no case here, such as
        /// UPG1015, UPG1115 and APPCHS, match no branch and do nothing.
        /// </summary>
        public static void StartActivation(REGTYPE eUsageType, bool bRetry)
        {
            ActivationSettings objSetting = new ActivationSettings();
            switch (eUsageType)
            {
                case REGTYPE.APP:
                    bool? bIsAppActivated = objSetting.IsAppActivated;
                    if (bRetry)
                    {
                        if (bIsAppActivated == false && bIsAppActivated != null)
                        {
                            AppActivation();
                        }
                    }
                    else if(bIsAppActivated == null)
                    {
                        AppActivation();
                    }

                    // CHS registration is decided in the same call, independently of the APP flag
                    // and without waiting for the APP thread. It runs only when the package
                    // language is exactly "CHS"; null, empty or any other value skips it.
                    string sITDPackLanguage = objSetting.ITDPackageLanguage;

                    if (!String.IsNullOrEmpty(sITDPackLanguage) && sITDPackLanguage == "CHS")
                    {
                        bool? bIsAppCHSActivated = objSetting.IsAppCHSActivated;
                        if (bRetry)
                        {
                            if (bIsAppCHSActivated == false && bIsAppCHSActivated != null)
                            {
                                AppChsActivation(); 
                            }
                        }
                        else if (bIsAppCHSActivated == null)
                        {
                            AppChsActivation(); 
                        }
                    }

                    break;

                case REGTYPE.POWER:
                    bool? bIsPowerActivated = objSetting.IsPowerActivated;
                    if (bRetry)
                    {
                        if (bIsPowerActivated == false && bIsPowerActivated != null)
                        {
                            PSMActivation();
                        }
                    }
                    else if (bIsPowerActivated == null)
                    {
                        PSMActivation();
                    }

                    break;

                case REGTYPE.USB:
                    bool? bIsUSBActivated = objSetting.IsUSBActivated;
                    if (bRetry)
                    {
                        if (bIsUSBActivated == false && bIsUSBActivated != null)
                        {
                            USBActivation();
                        }
                    }
                    else if (bIsUSBActivated == null)
                    {
                        USBActivation();
                    }

                    break;

                case REGTYPE.SWTRACKER:
                    bool? bIsSATActivated = objSetting.IsSATActivated;
                    if (bRetry)
                    {
                        if (bIsSATActivated == false && bIsSATActivated != null)
                        {
                            SATActivation();
                        }
                    }
                    else if (bIsSATActivated == null)
                    {
                        SATActivation();
                    }

                    break;

                // Same rule as the other cases, except the flag is read inside each branch rather
                // than once before them.
                case REGTYPE.AMTPROV:
                    if (bRetry)
                    {
                        bool? bIsAMTActivated = objSetting.IsAMTActivated;
                        if (bIsAMTActivated == false && bIsAMTActivated != null)
                        {
                            AMTActivation();
                        }
                    }
                    else
                    {
                        bool? bISAMTActivated = objSetting.IsAMTActivated;
                        if (bISAMTActivated == null)
                        {
                            AMTActivation();
                        }
                    }   
                    break;
            }
        }

        /// <summary>
        /// Starts the thread and returns without joining it, so the caller neither waits nor gets a
        /// result; the outcome appears only in IsAppActivated once the thread finishes. The other
        /// launchers below follow the same pattern.
        /// </summary>
        private static void AppActivation()
        {
            Thread oThread = null;
            oThread = new Thread(AppActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }
        
        /// <summary>
        /// On an upgrade install, the previous major version picks the registration: V1 uses
        /// UPG1015 and V2 uses UPG1115. For any other previous version, nothing is registered and
        /// bRegResult stays false. IsAppActivated is then recorded as false, and a later retry call
        /// runs this again.
        /// </summary>
        private static void AppActivationThreadProc()
        {
            bool bRegResult = false; 
            ISBURegistrator oRegistrator = new ISBURegistrator();
            // Zero is only the starting value; the variable is passed by ref so IsUpgradeInstall
            // can set it.
            enumMajorVersion enumPrevMajorVersion = 0;
            if (ISBNHUUtility.IsUpgradeInstall(ref enumPrevMajorVersion) == true)
            {
                if (enumPrevMajorVersion == enumMajorVersion.V1)
                {
                    bRegResult = oRegistrator.RegComponent(REGTYPE.UPG1015);
                }
                else if (enumPrevMajorVersion == enumMajorVersion.V2)
                {
                    bRegResult = oRegistrator.RegComponent(REGTYPE.UPG1115);
                }
            }
            else
            {
                bRegResult = oRegistrator.RegComponent(REGTYPE.APP);
            }

            // The result is written even on failure, turning a null flag into false so that
            // StartActivation's retry path picks it up.
            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsAppActivated = bRegResult;
        }

        private static void PSMActivation()
        {
            Thread oThread = null;
            oThread = new Thread(PSMActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }

        /// <summary>
        /// Registers POWER and stores the result in IsPowerActivated. The USB, SWTRACKER, AMTPROV
        /// and APPCHS procedures below differ only in the REGTYPE passed and the flag written.
        /// </summary>
        private static void PSMActivationThreadProc()
        {
            ISBURegistrator oRegistrator = new ISBURegistrator();
            bool bRegResult = oRegistrator.RegComponent(REGTYPE.POWER);

            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsPowerActivated = bRegResult;
        }

        private static void USBActivation()
        {
            Thread oThread = null;
            oThread = new Thread(USBActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }

        private static void USBActivationThreadProc()
        {
            ISBURegistrator oRegistrator = new ISBURegistrator();
            bool bRegResult = oRegistrator.RegComponent(REGTYPE.USB);

            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsUSBActivated = bRegResult;
        }

        private static void SATActivation()
        {
            Thread oThread = null;
            oThread = new Thread(SATActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }

        private static void SATActivationThreadProc()
        {
            ISBURegistrator oRegistrator = new ISBURegistrator();
            bool bRegResult = oRegistrator.RegComponent(REGTYPE.SWTRACKER);

            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsSATActivated = bRegResult;
        }

        private static void AMTActivation()
        {
            Thread oThread = null;
            oThread = new Thread(AMTActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }

        private static void AMTActivationThreadProc()
        {
            ISBURegistrator oRegistrator = new ISBURegistrator();
            bool bRegResult = oRegistrator.RegComponent(REGTYPE.AMTPROV);

            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsAMTActivated = bRegResult;
        }

        private static void AppChsActivation()
        {
            Thread oThread = null;
            oThread = new Thread(AppChsActivationThreadProc);
            oThread.SetApartmentState(ApartmentState.STA);
            oThread.Start();
        }

        /// <summary>
        /// APPCHS is registered apart from APP and keeps its own flag, IsAppCHSActivated.
        /// </summary>
        private static void AppChsActivationThreadProc()
        {
            ISBURegistrator oRegistrator = new ISBURegistrator();
            bool bRegResult = oRegistrator.RegComponent(REGTYPE.APPCHS);

            ActivationSettings objSetting = new ActivationSettings();
            objSetting.IsAppCHSActivated = bRegResult;
        }
    }
}
