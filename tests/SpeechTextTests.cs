/*
 * Checks the request, answer and text helpers of the speech library without any server. The
 * assembly attribute below turns off parallel runs for all test classes in this assembly.
 */
using System.Xml;
using Fendania.AnaSpeech;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpeechTextTests
{
	[Fact]
	public void SayRequestIsClampedAndCleanedAndStopCarriesOnlyItsCommand()
	{
		VoiceParams Params = new VoiceParams("en-US");
		Params.Command = "say";
		Params.Pitch = 150;
		Params.Speed = -20;
		Params.Volume = 101;
		Params.Voice = "Anna";
		Params.Text = "one\u0001 two";
		XmlDocument Say = new XmlDocument();
		Say.LoadXml(Params.AsXML);
		Assert.Equal("100", Say.SelectSingleNode("/VPRequest/pitch").InnerText);
		Assert.Equal("0", Say.SelectSingleNode("/VPRequest/speed").InnerText);
		Assert.Equal("100", Say.SelectSingleNode("/VPRequest/volume").InnerText);
		Assert.Equal("en-US", Say.SelectSingleNode("/VPRequest/language").InnerText);
		Assert.Equal("one two", Say.SelectSingleNode("/VPRequest/text").InnerText);

		Params.Command = "stop";
		// A stop request keeps only its command element.
		Assert.Equal("<VPRequest><command>stop</command></VPRequest>", Params.AsXML);
	}

	[Fact]
	public void ServerAnswerReadsAsSuccessUntilMarkedAsError()
	{
		XmlDocument Answer = VoiceXML.getResultSkeleton();
		Assert.True(VoiceXML.getVPResult(Answer.OuterXml));
		VoiceXML.markXMLAsError(Answer, "E1");
		Assert.False(VoiceXML.getVPResult(Answer.OuterXml));
		Assert.Equal("E1", Answer.SelectSingleNode("/VoicePanel/error/code").InnerText);
		// Text that does not parse as XML also reads as failure.
		Assert.False(VoiceXML.getVPResult("<VoicePanel><result>1"));
	}

	[Fact]
	public void AllTagsOfBothFormsAreRemoved()
	{
		// Each tag goes with its value and the space after it, even the empty value of SCAN_ON;
		// the last tag has no space after it, so the space before it stays.
		string Text = "@(LANG)@=en-US Hello @(SPEED)@=50 big @(EMOT)@/joy world @(SCAN_ON)@= again @(PITCH)@=9";
		Assert.Equal("Hello big world again ", VoiceCommon.RemoveAllUniversalPrefixes(Text));
	}
}
