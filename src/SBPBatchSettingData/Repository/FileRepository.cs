/*
 * Maintains tb_file rows as fileViewModel and works out the next free numbers for new rows.
 * Get_max_exec_file_seq finds the next exec_file_seq within a function's range, and
 * Get_max_exec_seq finds the next exec_seq within a function and group. Both query synchronously
 * and return an already completed task.
 */
using System.Linq;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileRepository : Repository<tb_file, fileViewModel>
    {
        public FileRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 依轉檔序號刪除
        /// </summary>
        public Task DeleteAsync(long id)
        {
            // Wraps the id in a view model with only exec_file_seq set and passes it to the
            // view-model overload of DeleteAsync.
            return DeleteAsync(new fileViewModel { exec_file_seq = id });
        }

        /// <summary>
        /// 下一個轉檔序號：該功能於區間(min_exec_file_seq~max_exec_file_seq)內最大者加一，無資料時為區間起點(未給為1)
        /// </summary>
        public Task<long> Get_max_exec_file_seq(int func_no, string exec_group, int? min_exec_file_seq, int? max_exec_file_seq)
        {
            IQueryable<tb_file> files = db.Set<tb_file>().Where(f => f.func_no == func_no);
            if (min_exec_file_seq.HasValue)
            {
                files = files.Where(f => f.exec_file_seq >= min_exec_file_seq.Value);
            }
            if (max_exec_file_seq.HasValue)
            {
                files = files.Where(f => f.exec_file_seq <= max_exec_file_seq.Value);
            }
            // The long? cast makes Max return null on an empty set instead of throwing. Example:
            // range 100 to 199 with rows 100 and 105 gives 106; the same range with no rows gives
            // 100; no range and no rows gives 1.
            long? max = files.Max(f => (long?)f.exec_file_seq);
            return Task.FromResult(max.HasValue ? max.Value + 1 : (min_exec_file_seq ?? 1));
        }

        /// <summary>
        /// 下一個執行順序：該功能、轉檔群組內最大者加一，無資料時為1
        /// </summary>
        public Task<long> Get_max_exec_seq(int func_no, string exec_group)
        {
            // The int? cast lets Max yield null when the function and group have no rows, which
            // becomes 0 + 1 = 1. With exec_seq values 1, 2 and 5 the result is 6.
            int? max = db.Set<tb_file>().Where(f => f.func_no == func_no && f.exec_group == exec_group).Max(f => (int?)f.exec_seq);
            return Task.FromResult((long)(max ?? 0) + 1);
        }
    }
}
