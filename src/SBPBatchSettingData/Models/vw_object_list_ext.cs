/*
 * Entity for a database program object, keyed by schemaname and name, with its type code, type
 * description, object description and create_sql text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 資料庫程式物件與其建立敘述
    /// </summary>
    public class vw_object_list_ext
    {
        [Key, Column(Order = 1)]
        public string schemaname { get; set; }
        [Key, Column(Order = 2)]
        public string name { get; set; }
        public string type { get; set; }
        public string type_desc { get; set; }
        public string object_desc { get; set; }
        public string create_sql { get; set; }
    }
}
