namespace Elwig.Helpers {
    // Kept apart from Config.cs: the only member that names App (the default config path).
    public partial class Config {
        public Config() : this(App.ConfigPath) { }
    }
}
