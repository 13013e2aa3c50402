/*
 * Shared response and paging shapes: an envelope of status code, message and data, its two status
 * codes, page request defaults and one page of results with the total row count.
 */
namespace ZALRIRO.System.Model
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class ApiResult
    {
        public int StatusCode { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// 返回状态码
    /// </summary>
    public enum StatusCodeType
    {
        Success = 200,
        Error = 500
    }

    /// <summary>
    /// 分页参数
    /// </summary>
    public class PageParm
    {
        /// <summary>
        /// Pages are numbered from 1; with these defaults a query skips 0 rows and takes 20, while
        /// page 3 would skip 40.
        /// </summary>
        public int PageIndex { get; set; } = 1;

        public int PageSize { get; set; } = 20;
    }

    /// <summary>
    /// 分页结果
    /// </summary>
    public class PagedInfo<T>
    {
        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public int TotalCount { get; set; }

        public List<T> Result { get; set; }
    }

    /// <summary>
    /// 队列验证码信息
    /// </summary>
    public class QueueSMSCaptchaDto
    {
    }
}
