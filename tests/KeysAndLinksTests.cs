/*
 * Tests BeamWeb key handling and LAN link classification without any network traffic.
 */
using System.Net.NetworkInformation;
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class KeysAndLinksTests
{
    [Fact]
    public void CreatedKeyIsValidNormalizedAndTagged()
    {
        var key = BeamWeb.Create();
        Assert.True(BeamWeb.IsValid(key));
        Assert.Equal(key, BeamWeb.Normalize(key));
        Assert.True(BeamWeb.Matches(BeamWeb.Tag(key), BeamWeb.RequireTag(key)));
    }

    [Fact]
    public void KeyRules()
    {
        // Tag and Normalize accept spaces and lower case, but RequireTag throws on an untrimmed
        // key and Normalize on a hyphen.
        Assert.Equal(BeamWeb.Tag("AB12C"), BeamWeb.Tag(" ab12c "));
        Assert.Equal("AB12C", BeamWeb.Normalize(" ab12c "));
        Assert.Throws<InvalidOperationException>(() => BeamWeb.RequireTag(" AB12C"));
        Assert.Throws<ArgumentException>(() => BeamWeb.Normalize("AB-12"));
        // An empty tag never matches, even against another empty tag.
        Assert.False(BeamWeb.Matches("", ""));
        Assert.False(BeamWeb.Matches(BeamWeb.Tag("AB12C"), ""));
    }

    [Fact]
    public void WiredBeatsWifiAndNothingClassifiableIsNone()
    {
        // Wired wins in either order; types outside the two kinds are ignored.
        Assert.Equal(LanLinkKind.Ethernet, LanLink.Classify([NetworkInterfaceType.Wireless80211, NetworkInterfaceType.GigabitEthernet]));
        Assert.Equal(LanLinkKind.Wifi, LanLink.Classify([NetworkInterfaceType.Ppp, NetworkInterfaceType.Wireless80211]));
        Assert.Equal(LanLinkKind.None, LanLink.Classify([NetworkInterfaceType.Wwanpp]));
        Assert.Equal(LanLinkKind.None, LanLink.Classify([]));
        // The loopback-only test environment has no link to read.
        Assert.Equal(LanLinkKind.None, LanLink.Read());
    }
}
