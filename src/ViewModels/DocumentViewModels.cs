/*
 * Loads the help topics and privacy blocks from the resources named help and privacy when each
 * view model is created.
 */
using System.Collections.Generic;
using DorreRio.App.Services;

namespace DorreRio.App.ViewModels;

public sealed class HelpViewModel
{
    public List<HelpTopic> Topics { get; } = Resources.ReadJson<List<HelpTopic>>("help");
}

public sealed class PrivacyViewModel
{
    public List<DocumentBlock> Blocks { get; } = Resources.ReadJson<List<DocumentBlock>>("privacy");
}
