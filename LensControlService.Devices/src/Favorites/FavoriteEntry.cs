namespace LensControlService.Devices.Favorites
{
    /// <summary>
    /// A camera's favorite presets: the active one (Value, "None" for none), their names, the
    /// camera's default values and each preset's settings.
    /// </summary>
    public record FavoriteEntry
    {
        public string DeviceId { get; init; } = string.Empty;
        public string Value { get; init; } = "None";
        public List<string> PossibleValues { get; init; } = [];
        public List<SettingDefaultValue> DefaultSettings { get; init; } = [];
        public List<FavoriteSettings> FavoriteSettings { get; init; } = [];
    }

    /// <summary>
    /// The camera settings a preset holds (ControlSettings, with "Favorites" itself), those of them
    /// applied whatever the tracking mode (IndependentSettings), and the presets a camera starts with.
    /// </summary>
    public static class FavoritesConstants
    {
        public static ICollection<string> ControlSettings { get; } = new HashSet<string>
        {
            "Favorites",
            "Camera Tracking Mode",
            "Camera Movement",
            "Tracking Speed",
            "Frame Size",
            "Maximum Zoom",
            "Zoom",
            "Pan",
            "Tilt",
            "Brightness",
            "White Balance",
            "Backlight Compensation",
        };

        public static ICollection<string> IndependentSettings { get; } = new HashSet<string>
        {
            "Zoom",
            "Pan",
            "Tilt",
            "Brightness",
            "White Balance",
            "Backlight Compensation",
        };

        public static IEnumerable<string> PossibleValues { get; } = ["Favorite 1", "Favorite 2", "Favorite 3"];
    }
}
