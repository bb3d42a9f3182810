namespace Deployer.Resx
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Deployer.Resx.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string Deployer_Details
        {
            get
            {
                return ResourceManager.GetString("Deployer_Details", resourceCulture);
            }
        }

        internal static string PowerCheck_CancelBtnContent
        {
            get
            {
                return ResourceManager.GetString("PowerCheck_CancelBtnContent", resourceCulture);
            }
        }

        internal static string PowerCheck_ContinueBtnContent
        {
            get
            {
                return ResourceManager.GetString("PowerCheck_ContinueBtnContent", resourceCulture);
            }
        }

        internal static string PowerCheck_NoticeTBText
        {
            get
            {
                return ResourceManager.GetString("PowerCheck_NoticeTBText", resourceCulture);
            }
        }

        internal static string Result_ResultTextLabelTextFailed
        {
            get
            {
                return ResourceManager.GetString("Result_ResultTextLabelTextFailed", resourceCulture);
            }
        }

        internal static string Result_ResultTextLabelTextSucceeded
        {
            get
            {
                return ResourceManager.GetString("Result_ResultTextLabelTextSucceeded", resourceCulture);
            }
        }

        internal static string Result_UpdateResultNoticeOKBtnContent
        {
            get
            {
                return ResourceManager.GetString("Result_UpdateResultNoticeOKBtnContent", resourceCulture);
            }
        }

        internal static string SOS_Installer_DisplayName
        {
            get
            {
                return ResourceManager.GetString("SOS_Installer_DisplayName", resourceCulture);
            }
        }

        internal static string TitleLabelContent
        {
            get
            {
                return ResourceManager.GetString("TitleLabelContent", resourceCulture);
            }
        }

        internal static string Updating_NoticeUpdatingTBText
        {
            get
            {
                return ResourceManager.GetString("Updating_NoticeUpdatingTBText", resourceCulture);
            }
        }

        internal static string Updating_RemainedTimeTipLabelContent
        {
            get
            {
                return ResourceManager.GetString("Updating_RemainedTimeTipLabelContent", resourceCulture);
            }
        }

        internal static string Updating_RemainedTimeTipMinLabelContent
        {
            get
            {
                return ResourceManager.GetString("Updating_RemainedTimeTipMinLabelContent", resourceCulture);
            }
        }

        internal static string Updating_RemainedTimeTipSecondLabelContent
        {
            get
            {
                return ResourceManager.GetString("Updating_RemainedTimeTipSecondLabelContent", resourceCulture);
            }
        }

        internal static string Updating_UpdatingProgramLabelContent
        {
            get
            {
                return ResourceManager.GetString("Updating_UpdatingProgramLabelContent", resourceCulture);
            }
        }

        internal static string Welcom_ActionExplainLabelContent
        {
            get
            {
                return ResourceManager.GetString("Welcom_ActionExplainLabelContent", resourceCulture);
            }
        }

        internal static string Welcom_OrUpdateLaterLableContent
        {
            get
            {
                return ResourceManager.GetString("Welcom_OrUpdateLaterLableContent", resourceCulture);
            }
        }

        internal static string Welcom_period_1hour
        {
            get
            {
                return ResourceManager.GetString("Welcom_period_1hour", resourceCulture);
            }
        }

        internal static string Welcom_period_2hours
        {
            get
            {
                return ResourceManager.GetString("Welcom_period_2hours", resourceCulture);
            }
        }

        internal static string Welcom_period_30mins
        {
            get
            {
                return ResourceManager.GetString("Welcom_period_30mins", resourceCulture);
            }
        }

        internal static string Welcom_PostponeUpdateBtnLabel
        {
            get
            {
                return ResourceManager.GetString("Welcom_PostponeUpdateBtnLabel", resourceCulture);
            }
        }

        internal static string Welcom_UpdateNowBtnLabel
        {
            get
            {
                return ResourceManager.GetString("Welcom_UpdateNowBtnLabel", resourceCulture);
            }
        }

        internal static string WIM_Installer_DisplayName
        {
            get
            {
                return ResourceManager.GetString("WIM_Installer_DisplayName", resourceCulture);
            }
        }
    }
}

