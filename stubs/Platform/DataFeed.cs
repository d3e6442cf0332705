// Stand-in for the platform's MCSPlatformCommon.DataFeed: data channels that hold a driver's latest
// readings, and the engine that collects them for recording.
using System.ComponentModel;
using Prism.Mvvm;

namespace MCSPlatformCommon.DataFeed;

public enum DataType
{
    Unknown,
    String,
    Double,
    Field,
    Current
}

public class DataChannel : BindableBase
{
    private object? value;

    public DataChannel(string instrumentName, string channelName, string description, DataType dataType, int refreshTimeInMs)
    {
        ChannelName = channelName;
        DataType = dataType;
    }

    public string ChannelName { get; }

    public DataType DataType { get; private set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; private set; }

    public object? Value => value;

    public void UpdateCurrentValue(object? newValue, DataType? dataType = null)
    {
        DataType = dataType ?? DataType;
        IsActive = true;
        this.value = newValue;
        RaisePropertyChanged(nameof(Value));
    }

    public void SetInactiveAndClearValue()
    {
        IsActive = false;
        value = null;
        RaisePropertyChanged(nameof(Value));
    }
}

public interface IDataFeedEngine
{
    void AddRange(IEnumerable<DataChannel> dataChannels);
}

public class DataFeedEngine : IDataFeedEngine
{
    private readonly List<DataChannel> dataChannels = new();

    public void AddRange(IEnumerable<DataChannel> channels) => dataChannels.AddRange(channels.Except(dataChannels));
}
