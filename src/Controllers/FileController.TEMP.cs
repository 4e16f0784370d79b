// TEMP stand-in for files-define's FileController (src/srcworkspace/SBP/LandeTo/Controllers/FileController.cs),
// the base class of FileImportController and FileSsisController; drop this commit at merge.
namespace LandeTo.Controllers
{
    public class FileController : BaseApiController
    {
    }
}
