/*
 * Pairs a shape change operation with a string parameter; the parameterless constructor leaves
 * both at their defaults so that the properties can set them.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules {

    public sealed class ShapeChange {

        public ShapeChange(ShapeChangeOperation operation, string parameter) {

            this.Operation = operation;
            this.Parameter = parameter;
        }

        public ShapeChange() {
        }

        public ShapeChangeOperation Operation { get; set; }

        public string Parameter { get; set; }
    }
}
