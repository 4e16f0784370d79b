/*
 * Supplies the login-name lookup and the logging shared by the API controllers. WriteNLog consults
 * a per-controller and per-action setting to decide whether to write through NLog. Separately, it
 * inserts a webapi_audit row holding the message on every call.
 */
using System;
using System.Web.Http;
using NLog;
using NLog.Layouts;
using System.Configuration;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    public class BaseApiController : ApiController
    {
        /// <summary>
        /// Defaults to "sys" and is replaced only when GetLoginUserName runs for an authenticated
        /// user; WriteNLog records this value.
        /// </summary>
        private string loginUserName = "sys";
        /// <summary>
        /// Static, so a single logger is shared by every controller deriving from this class.
        /// </summary>
        public static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the authenticated user's name, or whatever the field already holds, which is
        /// "sys" on a fresh instance.
        /// </summary>
        protected string GetLoginUserName()
        {
            if (base.User.Identity.IsAuthenticated)
            {
                loginUserName = User.Identity.Name;
            }
            return loginUserName;
        }
        protected void WriteNLog(nlog_type logger_type, String Controller, String Action, String message)
        {
            // Opens its own context on each call instead of using the caller's, and disposes it at
            // the end.
            CommSBPEntities db = new CommSBPEntities();

            SBPBatchSettingData.Repository.Repository rep = new SBPBatchSettingData.Repository.Repository(db, loginUserName, Controller);

            // NLog output happens only when IsNlogAudit allows this controller and action pair.
            if (rep.IsNlogAudit(Controller, Action))
            {

                // These variables live on the shared LogManager configuration, so layouts see the
                // values from the most recent call.
                LogManager.Configuration.Variables["Controller"] = Controller;
                LogManager.Configuration.Variables["Action"] = Action;
                LogManager.Configuration.Variables["LoginUserName"] = loginUserName;
                LogManager.Configuration.Variables["LoginInfo"] = rep.GetLoginInfo(" ");

                switch (logger_type)
                {
                    case nlog_type.Warn:
                        logger.Warn(message);
                        break;
                    case nlog_type.Error:
                        logger.Error(message);
                        break;
                    case nlog_type.Info:
                        logger.Info(message);
                        break;
                    case nlog_type.Debug:
                        logger.Debug(message);
                        break;
                    case nlog_type.Fatal:
                        logger.Fatal(message);
                        break;
                    default:
                        break;
                }
            }
            rep.Dispose();

           

            // The audit row is inserted whether or not the NLog check above passed.
            SBPBatchSettingData.Repository.WebApiAuditRepository myClassRepository = new SBPBatchSettingData.Repository.WebApiAuditRepository(db, loginUserName, Controller);
            SBPBatchSettingData.ViewModel.webapi_auditViewModel row = new SBPBatchSettingData.ViewModel.webapi_auditViewModel();
            row.controller_name = Controller;
            row.action = Action;
            row.json_data = message;

            myClassRepository.Insert(row);
            db.Dispose();
        }
    }
}
