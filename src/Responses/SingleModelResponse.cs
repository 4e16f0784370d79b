/*
 * Response envelope for a single result, with the same controller, action, message and error
 * fields as ListModelResponse but no paging.
 */
namespace LandeTo.Responses
{
    /// <summary>
    /// 單筆回應
    /// </summary>
    public class SingleModelResponse<TModel>
    {
        public string Controller { get; set; }
        public string Action { get; set; }
        public string Message { get; set; }
        public bool DidError { get; set; }
        public string ErrorMessage { get; set; }
        public TModel Model { get; set; }
    }
}
