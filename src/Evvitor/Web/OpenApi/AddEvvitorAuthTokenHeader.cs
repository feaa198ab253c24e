/*
 * NSwag operation processor that adds a required string header parameter named evvitor-auth-token
 * to each operation it processes, appending it to the operation's existing parameters.
 */
using NSwag;
using NSwag.Generation.Processors.Contexts;
using NSwag.Generation.Processors;

namespace Evvitor.Web.OpenApi
{
    public class AddEvvitorAuthTokenHeader : NSwag.Generation.Processors.IOperationProcessor
    {
        public bool Process(OperationProcessorContext context)
        {
            var parameters = context.OperationDescription.Operation.Parameters;

            var parameter = new OpenApiParameter()
                {
                    Name = "evvitor-auth-token",
                    Kind = OpenApiParameterKind.Header,
                    Type = NJsonSchema.JsonObjectType.String,
                    IsRequired = true,
                    Description = "The evvitor auth token.",
                    Default = ""
                };

            parameters.Add(parameter);

            // Returning true keeps the operation in the generated document.
            return true;
        }
    }
}
