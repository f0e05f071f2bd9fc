namespace Janus.ProjectInfo
{
    internal static class ProjectInfo
    {
        /// <summary>
        /// The program's details, as Debug prints them.
        /// </summary>
        internal static class ProgInfo
        {
            public static readonly string version = typeof(ProjectInfo).Assembly.GetName().Version.ToString();
        }
    }
}
