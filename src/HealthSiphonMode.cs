namespace TelsaTor
{
    /// <summary>
    /// How health moves while a player holds a teammate's health point. The names are what the
    /// config file and the settings page show.
    /// </summary>
    public enum HealthSiphonMode
    {
        传输队友血量,
        吸取队友血量,
        平均分血量,
        禁用传输
    }
}
