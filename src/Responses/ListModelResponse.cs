/*
 * Response envelope for list results: the controller and action, a message, an error flag with its
 * text, paging figures, and the returned items in Model.
 */
using System.Collections.Generic;

namespace LandeTo.Responses
{
    /// <summary>
    /// 多筆回應
    /// </summary>
    public class ListModelResponse<TModel>
    {
        public string Controller { get; set; }
        public string Action { get; set; }
        public string Message { get; set; }
        public bool DidError { get; set; }
        public string ErrorMessage { get; set; }
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public int TotalRows { get; set; }
        public int PageRows { get; set; }
        public IEnumerable<TModel> Model { get; set; }
    }
}
