/*
 * Writes and reads an XML result file under a base directory. The file has a "result" root, an
 * optional RetryUpdate text and an "installers" element holding one "installer" child per
 * InstallResultInfo. GeneralInstallResultWrapper keeps only the file name. DeployResultWrapper and
 * InstallResultWrapper fix that name, and InstallResultWrapper narrows the list API to a single
 * result. Build and Parse mirror each other: Build writes the code and flag as text that
 * ParseInstallerNode reads back through TryParse, and the program subtree goes through
 * Common.ProgramNodeConfig in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using utilities;

namespace xmlhelper.Result
{
   public abstract class GeneralInstallResultWrapper
   {
      private const string NodeTag_root                   = "result";
      private const string NodeTag_installers             = "installers";
      private const string NodeTag_installers_installer   = "installer";
      private const string NodeTag_RetryUpdate            = "RetryUpdate";
      private const string NodeTag_log_log_full_path      = "log_full_path";
      /// <summary>
      /// Both constants hold the same tag. Build writes the literal "returncode" and
      /// ParseInstallerNode reads NodeTag_returncode, so all three must stay equal.
      /// </summary>
      private const string NodeTag_log_log_returncode     = "returncode";
      private const string NodeTag_returncode             = "returncode";
      private const string NodeTag_need_restart           = "need_restart";
      private const string NodeTag_fail_reason            = "fail_reason";
      private const string NodeTag_warning_message        = "warning_message";
      /// <summary>
      /// Clean, Build and Parse each join this name to basePath with a backslash and pass the
      /// result through Utils.UnifyFileFullName, so every call with one basePath reaches the same
      /// file.
      /// </summary>
      private readonly string _fileName;

      public GeneralInstallResultWrapper(string fileName)
      {
         _fileName = fileName;
      }

      /// <summary>
      /// Deletes the result file if it exists. A null basePath does nothing, and a failed delete is
      /// swallowed, so the caller gets no sign of it.
      /// </summary>
      public void Clean(string basePath)
      {
         if (null != basePath)
         {
            string resultFullname = Utils.UnifyFileFullName(basePath + "\\" + _fileName);
            if (System.IO.File.Exists(resultFullname))
            {
               try
               {
                   System.IO.File.Delete(resultFullname);
               }
               catch(Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// Writes the result document; returns false when the directory cannot be created or the
      /// Save fails.
      /// </summary>
      public bool Build(string basePath, string strRetryUpdate, List<InstallResultInfo> resultList)
      {

         string resultFullname = Utils.UnifyFileFullName(basePath + "\\" + _fileName);
         // The flag is reused: when the directory exists or can be created, it is then overwritten
         // by the outcome of Save.
         bool isSuccessful = Utils.CreateFileDirectory(resultFullname);
         if (isSuccessful)
         {
            XElement rootNode = new XElement(NodeTag_root);

            // The element is written only for non-empty text, so an empty string and null both
            // come back from Parse as null.
            if (!string.IsNullOrEmpty(strRetryUpdate))
            {
                XElement RetryUpdateNode = new XElement(NodeTag_RetryUpdate);
                RetryUpdateNode.Value = strRetryUpdate;
                rootNode.Add(RetryUpdateNode);
            }
            
            // The installers element is added even for a null or empty list, so Parse of such a
            // file succeeds with an empty list.
            XElement installersNode = new XElement(NodeTag_installers);
            if (null != resultList && 0 < resultList.Count)
            {
               XElement node_Program;
               XElement node_installer;
               foreach (InstallResultInfo resultInfo in resultList)
               {
                  // The program element is placed last inside each installer. The Boolean returned
                  // by ProgramNodeConfig.Build is not checked here.
                  Common.ProgramNodeConfig.Build(resultInfo.ProgInfo, out node_Program);
                  // The enum becomes its member name, for example "FAIL_LACK_FILE", and the bool
                  // becomes "true" or "false". A null string gives an empty element.
                  node_installer = new XElement
                  (
                     NodeTag_installers_installer,
                     new XElement("returncode", resultInfo.ResultCode),
                     new XElement(NodeTag_need_restart, resultInfo.ShouldRestartSystem),
                     new XElement(NodeTag_fail_reason, resultInfo.Fail_reason),
                     new XElement(NodeTag_warning_message, resultInfo.Warning_message),
                     new XElement(NodeTag_log_log_full_path, resultInfo.LogFullPath),
                     node_Program
                  );
                  installersNode.Add(node_installer);
               }
            }
            rootNode.Add(installersNode);

            var doc = new XDocument(rootNode);
            try
            {
               // Save replaces any existing file at this path.
               doc.Save(resultFullname);
               isSuccessful = true;
            }
            catch (Exception exp)
            {
               isSuccessful = false;
               LogWrapper.Logger.Fatal("doc.Save exception:" + exp);
            }
         }
         else
         {
            // Reached only when Utils.CreateFileDirectory reports failure. Nothing is written, and
            // false is returned.
            LogWrapper.Logger.Fatal("Coding miss");
         }
         LogWrapper.Logger.Info("GeneralInstallResultWrapper.Build isSuccessful:" + isSuccessful);
         return isSuccessful;
      }

      /// <summary>
      /// Checks the required parts in a fixed order: returncode, then need_restart, then the
      /// program subtree. It stops at the first failure and hands back a null resultInfo. The three
      /// text elements are optional and never cause failure.
      /// </summary>
      public static bool ParseInstallerNode(XElement installerNode, out InstallResultInfo resultInfo)
      {
         InstallResultCode resultCode = InstallResultCode.FAIL_UNKNOWN;
         bool bShouldRestartSystem = false;
         string strFail_reason = null;
         string strWarning_message = null;
         string strLogFullPath = null;
         ProgramInfo progInfo = null; 
         XElement resultNode;

         bool isSuccessful = false;
         resultNode = installerNode.Element(NodeTag_returncode);
         // Enum.TryParse accepts a name or a number, so "FAIL_LACK_FILE" and "6" both give
         // FAIL_LACK_FILE. A number with no member, such as "99", also parses. Names are matched
         // case-sensitively.
         isSuccessful = (null != resultNode)
            && System.Enum.TryParse<InstallResultCode>(resultNode.Value, out resultCode);

         if (isSuccessful)
         {
            resultNode = installerNode.Element(NodeTag_need_restart);
            // bool.TryParse accepts "true" or "false" in any letter case, but not "1" or "0".
            isSuccessful = (null != resultNode)
               && bool.TryParse(resultNode.Value, out bShouldRestartSystem);
         }
         if (isSuccessful)
         {
            isSuccessful = Common.ProgramNodeConfig.ParseByParentElement(installerNode, out progInfo);
         }
         if (isSuccessful)
         {
            // A missing element gives null, while an element that is present but empty gives an
            // empty string.
            resultNode = installerNode.Element(NodeTag_fail_reason);
            strFail_reason = (null != resultNode) ? resultNode.Value : null;
            resultNode = installerNode.Element(NodeTag_warning_message);
            strWarning_message = (null != resultNode) ? resultNode.Value : null;
            resultNode = installerNode.Element(NodeTag_log_log_full_path);
            strLogFullPath = (null != resultNode) ? resultNode.Value : null;
         }

         if (isSuccessful)
         {
            resultInfo = new InstallResultInfo(
               resultCode,
               bShouldRestartSystem,
               progInfo,
               strLogFullPath,
               strFail_reason,
               strWarning_message
            );
         }
         else
         {
            resultInfo = null;
         }

         LogWrapper.Logger.Info("GeneralInstallResultWrapper.ParseInstallerNode isSuccessful:" + isSuccessful);
         return isSuccessful;
      }

      /// <summary>
      /// Returns false when the file is missing, has no root, has no installers element, or holds
      /// an installer that cannot be parsed. A missing RetryUpdate element is not an error.
      /// </summary>
      public bool Parse(string basePath, out string strRetryUpdate, out List<InstallResultInfo> resultList)
      {
         bool isSuccessful = false;
         string resultFullname = Utils.UnifyFileFullName(basePath + "\\" + _fileName);
         resultList = null;
         strRetryUpdate = null;

         System.IO.FileInfo fileInfo = new System.IO.FileInfo(resultFullname);
         if (!(fileInfo.Exists))
         {
            LogWrapper.Logger.Error("file (" + resultFullname + ") doesn't exist");
         }
         else
         {
            XDocument doc;
            // DTDs are ignored and no resolver is set, so loading never fetches external entities.
            // Malformed XML makes XDocument.Load throw, and the exception is not caught here.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(resultFullname, settings))
            {
               doc = XDocument.Load(reader);
            }
            if (null == doc || null == doc.Root)
            {
               LogWrapper.Logger.Fatal("Load file failed");
            }
            else
            {
               XElement resultNode = doc.Root;

               XElement RetryUpdateNode = resultNode.Element(NodeTag_RetryUpdate);

               if (null != RetryUpdateNode)
               {
                   strRetryUpdate = RetryUpdateNode.Value;
               }

               XElement installersNode = resultNode.Element(NodeTag_installers);
               if (null == installersNode)
               {
                  LogWrapper.Logger.Fatal("installersNode can't be found");
               }
               else
               {
                  IEnumerable<XElement> installerNodeSet = installersNode.Elements(NodeTag_installers_installer);
                  // Success is set as soon as the installers element exists, so a file with zero
                  // installer children yields true and an empty list.
                  resultList = new List<InstallResultInfo>();
                  isSuccessful = true;
                  if (null != installerNodeSet)
                  {
                     List<XElement> lstInstallerNode = installerNodeSet.ToList<XElement>();
                     if (null != lstInstallerNode && 0 < lstInstallerNode.Count)
                     {
                        InstallResultInfo resultInfo;
                        foreach (XElement installerNode in lstInstallerNode)
                        {
                           if (ParseInstallerNode(installerNode, out resultInfo))
                           {
                              resultList.Add(resultInfo);
                           }
                           else
                           {
                              isSuccessful = false;
                              // Parsing stops at the first bad installer. Entries parsed before it
                              // stay in resultList even though false is returned.
                              break;
                           }
                        }
                     }
                  }
               }
            }
         }

         LogWrapper.Logger.Info("GeneralInstallResultWrapper.Parse isSuccessful:" + isSuccessful);
         return isSuccessful;
      }
   }

   /// <summary>
   /// Uses deploy_result.xml with the full list and retry-text API inherited from the base class.
   /// </summary>
   public class DeployResultWrapper : GeneralInstallResultWrapper
   {
      private const string _fileName = "deploy_result.xml";

      public DeployResultWrapper()
         : base(_fileName)
      { }
   }

   public class InstallResultWrapper : GeneralInstallResultWrapper
   {
      private const string _fileName = "install_result.xml";

      public InstallResultWrapper()
         : base(_fileName)
      { }

      /// <summary>
      /// Wraps the single result in a one-item list and passes an empty retry text, so no
      /// RetryUpdate element is written.
      /// </summary>
      public bool Build(string basePath, InstallResultInfo resultInfo)
      {
         List<InstallResultInfo> resultList = new List<InstallResultInfo>() { resultInfo };
         string strRetryUpdate = "";
         return Build(basePath, strRetryUpdate, resultList);
      }

      /// <summary>
      /// Returns only the first installer and ignores any others. An empty list counts as failure
      /// here, although the base Parse reports success for it.
      /// </summary>
      public bool Parse(string basePath, out InstallResultInfo resultInfo)
      {
         List<InstallResultInfo> resultList;
         string strRetryUpdate;
         bool isSuccessful = Parse(basePath, out strRetryUpdate, out resultList);
         if (isSuccessful && null != resultList && 0 < resultList.Count)
         {
            resultInfo = resultList[0];
         }
         else
         {
            isSuccessful = false;
            resultInfo = null;
         }
         return isSuccessful;
      }
   }
}
