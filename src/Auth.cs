/*
 * Answers permission questions for the user stored in Session["user"]. HasPermission finds that
 * user's roles in tb_user_role and checks whether any of them has the given permission_no in
 * tb_rolename_permission. Each Can or Is helper only passes a fixed code to HasPermission, so
 * every call opens its own CommSBPEntities context and runs one query, with nothing cached between
 * calls.
 */
using System.Linq;
using System.Web;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace LandeTo
{
    /// <summary>
    /// 權限：登入使用者之角色所擁有之權限(tb_rolename_permission)
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// 登入使用者之角色是否擁有此權限代號
        /// </summary>
        public static bool HasPermission(string permission_no)
        {
            // Null when there is no HTTP context, no session or no logged-in user; Web API
            // requests only have a session because of the handler swap in Global.asax. Every one
            // of these cases means no permission.
            userViewModel user = HttpContext.Current?.Session?["user"] as userViewModel;
            if (user == null)
            {
                return false;
            }
            using (CommSBPEntities db = new CommSBPEntities())
            {
                // The nested Any is composed into one query, so no role rows are loaded into
                // memory. A user with no roles, or a code that no role holds, gives false.
                return db.tb_user_role.Where(r => r.userName == user.userName)
                    .Any(r => db.tb_rolename_permission.Any(p => p.RoleName == r.roleName && p.permission_no == permission_no));
            }
        }

        /// <summary>
        /// Each helper checks the code equal to its own name without the Can or Is prefix; for
        /// example, CanEditJob checks "EditJob" and IsLineOwner checks "LineOwner".
        /// </summary>
        public static bool CanAuth() { return HasPermission("Auth"); }
        public static bool CanBatch() { return HasPermission("Batch"); }
        public static bool CanCode() { return HasPermission("Code"); }
        public static bool CanConn() { return HasPermission("Conn"); }
        public static bool CanDownloadFtpFileBrowser() { return HasPermission("DownloadFtpFileBrowser"); }
        public static bool CanEditAuth() { return HasPermission("EditAuth"); }
        public static bool CanEditBatch() { return HasPermission("EditBatch"); }
        public static bool CanEditCode() { return HasPermission("EditCode"); }
        public static bool CanEditConn() { return HasPermission("EditConn"); }
        public static bool CanEditEmail() { return HasPermission("EditEmail"); }
        public static bool CanEditFileBrowser() { return HasPermission("EditFileBrowser"); }
        public static bool CanEditFtpFileBrowser() { return HasPermission("EditFtpFileBrowser"); }
        public static bool CanEditJob() { return HasPermission("EditJob"); }
        public static bool CanEditLoopJob() { return HasPermission("EditLoopJob"); }
        public static bool CanEditPermission() { return HasPermission("EditPermission"); }
        public static bool CanEditSch() { return HasPermission("EditSch"); }
        public static bool CanEditTable() { return HasPermission("EditTable"); }
        public static bool CanEmail() { return HasPermission("Email"); }
        public static bool CanExecSql() { return HasPermission("ExecSql"); }
        public static bool CanFileBrowser() { return HasPermission("FileBrowser"); }
        public static bool CanFtpFileBrowser() { return HasPermission("FtpFileBrowser"); }
        public static bool CanJob() { return HasPermission("Job"); }
        public static bool CanJobExec() { return HasPermission("JobExec"); }
        public static bool CanLine() { return HasPermission("Line"); }
        public static bool CanPermission() { return HasPermission("Permission"); }
        public static bool CanSch() { return HasPermission("Sch"); }
        public static bool CanTable() { return HasPermission("Table"); }
        public static bool CanUploadFileBrowser() { return HasPermission("UploadFileBrowser"); }
        public static bool CanUploadFtpFileBrowser() { return HasPermission("UploadFtpFileBrowser"); }
        public static bool CanViewLog() { return HasPermission("ViewLog"); }

        /// <summary>
        /// 僅能檢視自己建立之資料
        /// </summary>
        public static bool IsOwner() { return HasPermission("Owner"); }

        /// <summary>
        /// 僅能檢視自己服務單位之資料
        /// </summary>
        public static bool IsLineOwner() { return HasPermission("LineOwner"); }
    }
}
