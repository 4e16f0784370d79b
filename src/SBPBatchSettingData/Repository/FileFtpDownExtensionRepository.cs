/*
 * Maps tb_file_ext_set rows onto file_ftp_down_extensionViewModel through the generic Repository
 * base. It adds only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案擴充設定(空檔檢查、失敗處理)(tb_file_ext_set)
    /// </summary>
    public class FileFtpDownExtensionRepository : Repository<tb_file_ext_set, file_ftp_down_extensionViewModel>
    {
        public FileFtpDownExtensionRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
