/*
 * Entity holding the password text for one zip_seq, plus a creator stamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 壓縮檔密碼
    /// </summary>
    public class tb_zip_file_pwd
    {
        /// <summary>
        /// The caller supplies the key and the database does not generate it, so there is one
        /// password row per zip_seq.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int zip_seq { get; set; }
        public string pwd { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
