/*
 * Holds one DeckLink input's capture choices as an immutable record and turns them into UI setting
 * descriptions and back. Describe lists the connector, format and audio options offered for a
 * given descriptor. Apply checks submitted key/value pairs against that same descriptor and
 * returns a new record. Values emits the same keys for round-tripping. The static helpers map
 * connector bitmasks to choices and widen 16-bit PCM into 32-bit audio packets.
 */
using System.Runtime.InteropServices;
using DeckLinkAPI;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.DeckLink;
internal sealed record DeckLinkCaptureSettings(
    string Mode = "auto",
    int AudioBits = 32,
    int AudioChannels = 0,
    string Connection = "default")
{
    private static readonly (string Id,string Name,_BMDVideoConnection Value)[] connections =
    [("sdi","SDI",_BMDVideoConnection.bmdVideoConnectionSDI),
     ("hdmi","HDMI",_BMDVideoConnection.bmdVideoConnectionHDMI),
     ("optical-sdi","Optical SDI",_BMDVideoConnection.bmdVideoConnectionOpticalSDI),
     ("component","Component",_BMDVideoConnection.bmdVideoConnectionComponent),
     ("composite","Composite",_BMDVideoConnection.bmdVideoConnectionComposite),
     ("s-video","S-Video",_BMDVideoConnection.bmdVideoConnectionSVideo)];

    /// <summary>
    /// Keeps each table entry whose flag bit is set in the mask, in table order; a mask with only
    /// the SDI and HDMI bits yields two choices.
    /// </summary>
    internal static IReadOnlyList<InputSettingChoice> Connections(long mask)=>[.. connections.Where(c=>(mask&(int)c.Value)!=0).Select(c=>new InputSettingChoice(c.Id,c.Name))];
    /// <summary>
    /// First throws when Connection matches no table id, so read this only after Connection holds
    /// one of them rather than "default".
    /// </summary>
    internal long ConnectionValue=>(int)connections.First(connection=>connection.Id==Connection).Value;
    public IReadOnlyList<InputSetting> Describe(VideoInputDescriptor descriptor)
    {
        List<InputSetting> settings=[..DescribeConnection(descriptor)];
        settings.Add(new("format","Capture format",Mode,[new("auto","Automatic signal detection"),..descriptor.Modes.Select(mode=>new InputSettingChoice(mode.Id,mode.DisplayName))],null));
        settings.Add(new("audioBits","Audio sample depth",AudioBits.ToString(),[new("32","32-bit PCM"),new("16","16-bit PCM")],null));
        settings.Add(new("audioChannels","Audio capture channels",AudioChannels.ToString(),[new("0","Automatic (maximum supported)"),new("2","2 channels"),new("8","8 channels"),new("16","16 channels"),new("32","32 channels"),new("64","64 channels")],null));
        return settings;
    }
    private IEnumerable<InputSetting> DescribeConnection(VideoInputDescriptor descriptor)
    {
        // The connector setting appears only when the card offers more than one connection, and
        // "default" is always its first choice.
        if(descriptor.VideoConnections.Count>1) yield return new("connection","Video input connection",Connection,[new("default","Use Desktop Video setting"),..descriptor.VideoConnections],"Apply switches the connector and restarts capture for all scopes using this source.");
    }
    public DeckLinkCaptureSettings Apply(IReadOnlyDictionary<string,string> settings,VideoInputDescriptor descriptor)
    {
        // An empty request is rejected rather than returning an unchanged copy.
        if(settings.Count==0) throw new ArgumentException("Select a capture setting.");
        DeckLinkCaptureSettings value=this;
        // Each pair updates the running copy in turn; any invalid key or value throws before
        // anything is returned, leaving this instance untouched.
        foreach(KeyValuePair<string,string>setting in settings) value=setting.Key switch
        {
            "format" when setting.Value=="auto"||descriptor.Modes.Any(mode=>mode.Id==setting.Value)=>value with{Mode=setting.Value},
            "connection" when setting.Value=="default"||(descriptor.VideoConnections.Count>1&&descriptor.VideoConnections.Any(choice=>choice.Id==setting.Value))=>value with{Connection=setting.Value},
            "audioBits" when setting.Value is "16" or "32"=>value with{AudioBits=int.Parse(setting.Value)},
            "audioChannels" when setting.Value is "0" or "2" or "8" or "16" or "32" or "64"=>value with{AudioChannels=int.Parse(setting.Value)},
            _=>throw new ArgumentException("Select an available capture setting.")
        };
        return value;
    }
    /// <summary>
    /// Uses the same keys that Describe and Apply handle.
    /// </summary>
    public Dictionary<string,string> Values()=>new(){["format"]=Mode,["audioBits"]=AudioBits.ToString(),["audioChannels"]=AudioChannels.ToString(),["connection"]=Connection};
    internal static AudioPacket CopyPcm16(ReadOnlySpan<short> samples,int channels)
    {
        int[] pcm=new int[samples.Length];
        // Shifting left 16 bits scales into the 32-bit range: 32767 becomes 2147418112 and -1
        // becomes -65536.
        for(int i=0;i<samples.Length;i++) pcm[i]=samples[i]<<16;
        return AudioPacket.FromPcm32(pcm,channels,48000,0);
    }

}
