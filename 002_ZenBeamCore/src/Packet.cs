/*
 * Record whose Kind decides which of the defaulted fields carry data.
 */
namespace ZenBeam.Core;
internal record Packet(
 string Kind,
 Person? Person=null,
 string Text="",
 string Name="",
 long Size=0,
 string Hash="",
 GroupConversation? Group=null,
 string Share="",
 string Path="",
 int Page=0);
