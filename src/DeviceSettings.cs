using System;
using System.Collections.Generic;
using IxleTro.Core;

namespace IxleTro.App;

/// <summary>Parent configuration and related state for one device.</summary>
internal sealed record DeviceSettings(
    FamilyRules Rules,
    IxleTro.Core.ParentPin? Pin,
    Dictionary<DateOnly, Dictionary<string, long>>? Usage = null,
    IxleTro.Core.FamilyLink? Link = null,
    Dictionary<string, string>? EdgeEntries = null,
    string? OllamaModel = null,
    PaddleLicence? Paddle = null,
    string? PaddleDevice = null);

/// <summary>A Paddle licence key activated for one device, with the licence service's token, null while none is valid.</summary>
internal sealed record PaddleLicence(string Device, string Key, string? Token);
