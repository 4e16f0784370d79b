/*
 * Binds tb_file_http_json2csv rows to file_http_json2csvViewModel through the generic Repository
 * base, adding only a constructor that forwards its four arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP JSON 轉 CSV 明細(tb_file_http_json2csv)
    /// </summary>
    public class FileHttpJson2CsvRepository : Repository<tb_file_http_json2csv, file_http_json2csvViewModel>
    {
        public FileHttpJson2CsvRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
