/*
 * Binds tb_file to file_filterViewModel and exposes the file format code list, which it reads
 * through the base CodesAsync with code type 011.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    public class FileFilterRepository : Repository<tb_file, file_filterViewModel>
    {
        public FileFilterRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 檔案格式代碼(011)
        /// </summary>
        public Task<List<codeViewModel>> file_formatAsync
        {
            // Each read of this property starts a new CodesAsync call; the returned task is not
            // cached.
            get { return CodesAsync("011"); }
        }
    }
}
