namespace GallaTor.Adapter
{
    using System.Collections.Generic;
    using System.IO;
    using Base;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// The settings of a connection, kept in <c>&lt;name&gt;.json</c> beside the adapter's assembly.
    /// </summary>
    public class Configuration
    {
        public const string DefaultName = "GallaTor.Adapter";

        private static readonly string Folder = Path.GetDirectoryName(typeof(Configuration).Assembly.Location);

        public string ServerUri { get; set; } = "http://localhost:8080/";

        public string UserName { get; set; } = "";

        public string Password { get; set; } = "";

        public List<string> NodePaths { get; set; } = new List<string>();

        [JsonConverter(typeof(StringEnumConverter))]
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public string LogFile { get; set; } = Path.Combine(Folder, DefaultName + ".log");

        /// <summary>
        /// Reads the named configuration, or writes one with the default settings when there is none.
        /// </summary>
        /// <param name="name">The configuration's name, or <c>null</c> for <see cref="DefaultName"/>.</param>
        public static Configuration LoadOrCreate(string name)
        {
            var path = Path.Combine(Folder, (name ?? DefaultName) + ".json");
            if (File.Exists(path))
            {
                return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(path));
            }

            var configuration = new Configuration();
            File.WriteAllText(path, JsonConvert.SerializeObject(configuration, Formatting.Indented));
            return configuration;
        }

        public override string ToString()
        {
            return $"ServerUri: {this.ServerUri}\nUserName: {this.UserName}\nPassword: ********\n"
                + $"NodePaths: {string.Join(", ", this.NodePaths)}\nLogLevel: {this.LogLevel}\nLogFile: {this.LogFile}";
        }
    }
}
