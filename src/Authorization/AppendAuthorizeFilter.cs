/*
 * Swagger operation filter that documents a login token for authorized endpoints. For each
 * documented action it checks the action's filter descriptors, and when any of them is an
 * AuthorizationAttribute it adds an optional SYSTOKEN header parameter, so the token can be
 * entered in the generated API docs.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.Swagger;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace ZALRIRO.System.Hostd.Authorization
{
    /// <summary>
    /// 启用授权
    /// </summary>
    public class AppendAuthorizeFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var filterDescriptor = context.ApiDescription.ActionDescriptor.FilterDescriptors;
            var isAuthorized = filterDescriptor.Select(filterInfo => filterInfo.Filter).Any(filter => filter is AuthorizationAttribute);

            if (isAuthorized)
            {
                // Parameters can be null on an operation, so a list is created before the header
                // is added.
                if (operation.Parameters == null)
                    operation.Parameters = new List<OpenApiParameter>();
                operation.Parameters.Add(new OpenApiParameter { Name = "SYSTOKEN", In = ParameterLocation.Header, Description = "身份验证", Required = false });
            }
        }
    }
}
