/*
 * Records web API audit entries in tb_webapi_audit. The action is fixed to Insert, and each Insert
 * saves at once under a message built from the controller name.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class WebApiAuditRepository : Repository<tb_webapi_audit, webapi_auditViewModel>
    {
        public WebApiAuditRepository(CommSBPEntities db, string loginUserName, string repository_name)
            : base(db, loginUserName, repository_name, "Insert")
        {
        }

        /// <summary>
        /// 新增並立即存檔
        /// </summary>
        public new webapi_auditViewModel Insert(webapi_auditViewModel model)
        {
            base.Insert(model);
            // Blocks until the save finishes; because this Insert hides the base one with new, a
            // call through a base-typed reference skips the save.
            SaveAsync(string.Format("新增{0}", model.controller_name)).GetAwaiter().GetResult();
            return model;
        }
    }
}
