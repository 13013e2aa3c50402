using Microsoft.AspNetCore.Mvc.Filters;

namespace ZALRIRO.System.Hostd.Authorization
{
    /// <summary>
    /// 需要身份验证的接口标记
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizationAttribute : Attribute, IFilterMetadata
    {
    }
}
