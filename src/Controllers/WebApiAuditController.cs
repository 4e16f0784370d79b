/*
 * Accepts a webapi_audit record over POST and hands it to WebApiAuditRepository.Insert, reporting
 * the outcome in a SingleModelResponse. The action is synchronous and checks no Auth right beyond
 * [Authorize]. It writes no log entry of its own.
 */
using System;
using System.Net.Http;
using LinqKit;
using System.Web.Http;
using System.Web.Http.OData;
using SBPUTIL;
using LandeTo.Responses;

using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    [Authorize]
    public class WebApiAuditController : BaseApiController
    {
        /// <summary>
        /// Created inside Insert with the current login name and the repository name below.
        /// </summary>
        private WebApiAuditRepository myRepository;
        private CommSBPEntities drarovioDbContext;
        private string loginUserName;
        private string repository_name = "WebApiAuditRepository";

        public WebApiAuditController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// A null body becomes an error with the message 查無資料來源資料. Otherwise, success or failure is
        /// read from the repository's DidError, and the submitted entity is returned as Model.
        /// </summary>
        [HttpPost]
        public SingleModelResponse<webapi_auditViewModel> Insert(webapi_auditViewModel entity)
        {
            loginUserName = this.GetLoginUserName();
            myRepository = new WebApiAuditRepository(drarovioDbContext, loginUserName, repository_name);
            SingleModelResponse<webapi_auditViewModel> response = new SingleModelResponse<webapi_auditViewModel>();
            try
            {
                if (entity != null)
                {
                    myRepository.Insert(entity);
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported through util.GetException with a generic failure message
                // rather than rethrown.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("新增失敗");
            }
            return response;
        }


    }
}
