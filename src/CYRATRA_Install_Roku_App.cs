/*
 * Plain data holders with public fields and no behavior: one found player, a saved selection plus
 * its player list, and one install result.
 */
using System.Collections.Generic;

internal sealed class RokuDevice
{
    public string Ip;
    public string Name;
    public string Model;
    public string Software;
    public bool Developer;
}

internal sealed class SavedRokuState
{
    public string SavedAt;
    /// <summary>
    /// Both lists start empty rather than null, so a new state can be filled without first creating
    /// them.
    /// </summary>
    public List<string> SelectedIps = new List<string>();
    public List<RokuDevice> Devices = new List<RokuDevice>();
}

internal sealed class InstallOutcome
{
    public string Status;
    public string Message;
}
