namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        /// <summary>
        /// Names a SCAPI variable for the unit test entry points (<see cref="AccessValueForUnitTest" />,
        /// <see cref="CreateFunctionCallForUnitTest" />), where a plain string would be a string constant.
        /// </summary>
        public sealed class VariableName
        {
            public VariableName(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }
}
