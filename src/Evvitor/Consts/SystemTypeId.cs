namespace Evvitor.Consts
{
    /// <summary>
    /// Keys of the system item and diagram types that the framework tells apart.
    /// </summary>
    public static class SystemTypeId
    {
        public const string MTX_SUB_PROCESS = "MTX_SUB_PROCESS";
    }
}
