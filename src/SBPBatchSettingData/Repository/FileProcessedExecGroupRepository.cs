/*
 * Repository for processed exec group rows, whose view adds the matching program set description.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// Stores tb_file_processed_exec_group rows, and reads go through the View override below.
    /// </summary>
    public class FileProcessedExecGroupRepository : Repository<tb_file_processed_exec_group, file_processed_exec_groupViewModel>
    {
        public FileProcessedExecGroupRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// Overrides the base projection and builds the view model field by field from untracked
        /// rows.
        /// </summary>
        protected override IQueryable<file_processed_exec_groupViewModel> View()
        {
            return from e in db.Set<tb_file_processed_exec_group>().AsNoTracking()
                   select new file_processed_exec_groupViewModel
                   {
                       // ssis_program_set_desc comes from a correlated subquery on tb_program_set
                       // by number; it is null when nothing matches, and the first row returned
                       // wins if several match.
                       exec_file_seq = e.exec_file_seq,
                       exec_group = e.exec_group,
                       ssis_program_set_no = e.ssis_program_set_no,
                       creator = e.creator,
                       create_time = e.create_time,
                       ssis_program_set_desc = db.Set<tb_program_set>().Where(s => s.ssis_program_set_no == e.ssis_program_set_no)
                           .Select(s => s.ssis_program_set_desc).FirstOrDefault()
                   };
        }
    }
}
