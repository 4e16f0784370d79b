/*
 * Maintains zip list rows and hands out the next zip_seq for a new row. It continues the sequence
 * of the caller's exec_group where it can and falls back to the global maximum.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 壓縮檔案設定(tb_file_zip_list)
    /// </summary>
    public class FileZipListRepository : Repository<tb_file_zip_list, file_zip_listViewModel>
    {
        public FileZipListRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下一個壓縮序號：該執行群組最大序號加一；群組尚無資料時取全部最大序號加一；已被使用時取全部最大序號加一
        /// </summary>
        public async Task<long> Get_max_zip_seq(string exec_group)
        {
            IQueryable<tb_file_zip_list> zips = db.Set<tb_file_zip_list>().AsNoTracking();
            int? all_max = zips.Max(z => (int?)z.zip_seq);
            int? group_max = zips.Where(z => z.exec_group == exec_group).Max(z => (int?)z.zip_seq);
            // Example: a group maximum of 4 and a global maximum of 9 give 5. If another group
            // already uses 5, the check below switches to 10. An empty table gives 1, and a group
            // with no rows starts at 10.
            long next = (group_max ?? all_max ?? 0) + 1;
            if (zips.Any(z => z.zip_seq == next))
            {
                next = (all_max ?? 0) + 1;
            }
            Message = string.Format("取得壓縮序號{0}成功", next);
            return next;
        }
    }
}
