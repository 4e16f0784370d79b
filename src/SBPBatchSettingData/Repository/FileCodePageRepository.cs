/*
 * Reads tb_file rows as file_codepageViewModel and offers two code lists: file handling methods
 * from code group 060 and file formats from 011. Each read of either property starts a new
 * CodesAsync call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileCodePageRepository : Repository<tb_file, file_codepageViewModel>
    {
        public FileCodePageRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 檔案處理方式代碼(060)
        /// </summary>
        public Task<List<codeViewModel>> file_func_procAsync
        {
            get { return CodesAsync("060"); }
        }

        /// <summary>
        /// 檔案格式代碼(011)
        /// </summary>
        public Task<List<codeViewModel>> file_formatAsync
        {
            get { return CodesAsync("011"); }
        }
    }
}
