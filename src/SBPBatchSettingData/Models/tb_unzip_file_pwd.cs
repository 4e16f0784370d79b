/*
 * Entity holding the password text for one exec_file_seq, plus a creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 解壓縮檔密碼
    /// </summary>
    public class tb_unzip_file_pwd
    {
        /// <summary>
        /// The caller supplies the key and the database does not generate it, allowing one password
        /// per exec_file_seq.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long exec_file_seq { get; set; }
        public string pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
