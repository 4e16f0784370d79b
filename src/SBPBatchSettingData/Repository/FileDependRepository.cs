/*
 * Exposes dependency settings from tb_file_depend_set as file_dependViewModel rows. It overrides
 * the base View so that each row also carries the file_keyword of the file it depends on.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileDependRepository : Repository<tb_file_depend_set, file_dependViewModel>
    {
        public FileDependRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 相依設定，附相依檔案之搜尋關鍵字
        /// </summary>
        protected override IQueryable<file_dependViewModel> View()
        {
            // This is a left join: the group join into files plus DefaultIfEmpty keeps a
            // dependency whose exec_file_depend_seq matches no tb_file row. That row then has a
            // null depend_file_keyword instead of being dropped.
            return from d in db.Set<tb_file_depend_set>().AsNoTracking()
                   join f in db.Set<tb_file>() on d.exec_file_depend_seq equals f.exec_file_seq into files
                   from f in files.DefaultIfEmpty()
                   select new file_dependViewModel
                   {
                       exec_file_seq = d.exec_file_seq,
                       exec_file_depend_seq = d.exec_file_depend_seq,
                       depend_filename = d.depend_filename,
                       creator = d.creator,
                       create_time = d.create_time,
                       depend_file_keyword = f.file_keyword
                   };
        }
    }
}
