/*
 * Signs a user in by matching name and password against tb_user, logs every attempt, and on
 * success pairs the user with the menu pages their roles allow. QueryAsync runs the steps in
 * order: lookup, then WriteLoginLog, then either the error state or Menus. The log goes through
 * its own repository on a fresh context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class UserMenuRepository : Repository<tb_user, userViewModel>
    {
        public UserMenuRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 以帳號密碼取得登入使用者，不符時傳回 null
        /// </summary>
        public async Task<user_menuViewModel> QueryAsync(string userName, string password)
        {
            userViewModel user = await SingleOrDefaultAsync(p => p.userName == userName && p.password == password);
            // The attempt is logged before the result is checked, so failures are stored with
            // status F and successes with S.
            WriteLoginLog(userName, user == null ? "exec_status|F" : "exec_status|S");
            if (user == null)
            {
                DidError = true;
                // A message already set by the lookup is kept; the generic text is used only when
                // none exists.
                ErrorMessage = ErrorMessage ?? "帳號或密碼錯誤";
                Message = string.Format("{0}登入失敗", userName);
                return null;
            }
            return new user_menuViewModel { userViewModel = user, program_page_menuViewModel = Menus(userName) };
        }

        /// <summary>
        /// 登入紀錄：用戶端位址、瀏覽器與登入結果
        /// </summary>
        private void WriteLoginLog(string userName, string exec_status_key)
        {
            // The null-conditional access lets this run outside a web request, in which case the
            // IP and agent are stored as null.
            HttpRequest request = HttpContext.Current?.Request;
            // The log uses a fresh context, separate from this repository's, and is closed right
            // after saving.
            LoginLogRepository log = new LoginLogRepository(new CommSBPEntities(), userName, repository_name, action);
            log.Insert(new login_logViewModel { client_ip = request?.UserHostAddress, user_agent = request?.UserAgent, exec_status_key = exec_status_key });
            // Blocks until the save finishes, so the log entry is written before QueryAsync goes
            // on.
            log.SaveAsync("新增登入紀錄").GetAwaiter().GetResult();
            log.Close();
        }

        /// <summary>
        /// 使用者之角色擁有其程式所需權限之頁面，依選單、頁面排序
        /// </summary>
        private List<program_page_menuViewModel> Menus(string userName)
        {
            // Permission numbers of every role the user holds; this stays an unexecuted query and
            // is folded into the menu query.
            IQueryable<string> permissions = db.tb_rolename_permission
                .Where(p => db.tb_user_role.Any(r => r.userName == userName && r.roleName == p.RoleName)).Select(p => p.permission_no);
            // A menu entry qualifies when its page belongs to a program holding at least one of
            // those permissions, so a user with no roles gets an empty list.
            IQueryable<tb_program_page_menu> rows = db.Set<tb_program_page_menu>().AsNoTracking()
                .Where(m => db.Set<tb_program_page>().Any(p => p.page_name == m.page_name
                    && db.Set<tb_program_permission>().Any(g => g.program_no == p.program_no && permissions.Contains(g.permission_no))));
            return ProgramPageMenuRepository.From(db, rows).OrderBy(m => m.menu_no).ThenBy(m => m.page_name).ToList();
        }
    }
}
