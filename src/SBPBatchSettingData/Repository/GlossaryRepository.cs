/*
 * Maps the tb_glossary entity to glossaryViewModel through the generic base repository. It adds no
 * queries or overrides, so every read and write is the base class behaviour.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 詞彙
    /// </summary>
    public class GlossaryRepository : Repository<tb_glossary, glossaryViewModel>
    {
        public GlossaryRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
