/*
 * Loads the mod once from a config file written to a temporary module folder, with values unlike
 * the defaults. Each test then checks what the stub game classes give for marriage suitability,
 * age limits, courtship, flirting, dialogue text and pregnancy. NewHero builds fresh heroes, and
 * Talk places two of them in the static player and conversation fields that the checks read, so
 * each test sets the globals it needs. Config is one static object: tests that change it set the
 * loaded values back afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using GayMarriageMod;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.CampaignSystem.SandBox.GameComponents;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using Xunit;

// One class, so its tests run one at a time: the patches, Config and the heroes are process-wide.
public class GayMarriageTests
{
	/// <summary>
	/// The console text written during the single load, whose patch lines the first test counts.
	/// </summary>
	private static readonly string loadOutput;
	private static readonly (PregnancyMode, int, int) loadedConfig;

	// Loads the mod once, as the game does, from a config that differs from the defaults.
	static GayMarriageTests()
	{
		// The XML lists female before male, but the tuple is (mode, male, female), so this load
		// should give (Me, 60, 50).
		loadOutput = Load("<GayMarriageModConfig><maxagefemale>50</maxagefemale><maxagemale>60</maxagemale><pregnancy>Me</pregnancy></GayMarriageModConfig>");
		loadedConfig = Settings();
	}

	/// <summary>
	/// The order is pregnancy mode, then male age, then female age, matching the expected tuples
	/// below.
	/// </summary>
	private static (PregnancyMode, int, int) Settings() =>
		(GayMarriageSubModule.Config.pregnancy, GayMarriageSubModule.Config.maxAgeMale, GayMarriageSubModule.Config.maxAgeFemale);

	private static string Load(string config)
	{
		// Each call points BasePath at a new empty temp folder, so the mod finds only the config
		// written here; BasePath stays changed afterwards.
		BasePath.Name = Directory.CreateTempSubdirectory().FullName;
		var data = Directory.CreateDirectory(Path.Combine(BasePath.Name, "Modules", "GayMarriage", "ModuleData"));
		File.WriteAllText(Path.Combine(data.FullName, "config.xml"), config);
		var console = Console.Out;
		var output = new StringWriter();
		// Everything the mod prints during the load goes into output until Console.Out is put
		// back.
		Console.SetOut(output);
		// OnSubModuleLoad is protected, so reflection is used to call it as the game does.
		typeof(GayMarriageSubModule).GetMethod("OnSubModuleLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new GayMarriageSubModule(), null);
		Console.SetOut(console);
		return output.ToString();
	}

	private static Hero NewHero(bool female, Hero mother = null, Hero father = null) =>
		new Hero { IsFemale = female, Clan = new Clan(), Mother = mother, Father = father, Attraction = 80 };

	// The player and the hero that the player talks to.
	private static Hero Talk(Hero player, Hero hero)
	{
		Hero.MainHero = player;
		Hero.OneToOneConversationHero = hero;
		return hero;
	}

	[Fact]
	public void LoadReadsConfigAndPatchesEveryMethod()
	{
		Assert.Equal((PregnancyMode.Me, 60, 50), loadedConfig);
		// Each method the load patches logs one line starting "GMM: patched ", so seven are
		// expected.
		Assert.Equal(7, Regex.Matches(loadOutput, "GMM: patched ").Count);
	}

	[Fact]
	public void MalformedConfigLogsAndLeavesDefaults()
	{
		var config = GayMarriageSubModule.Config;
		var property = typeof(GayMarriageSubModule).GetProperty(nameof(GayMarriageSubModule.Config));
		// Nulling the static Config lets this second load show what it alone leaves behind;
		// finally puts the loaded object back for the other tests.
		property.SetValue(null, null);
		try
		{
			// This XML has no closing root tag and a non-numeric age, so parsing fails and the
			// load logs the error.
			Assert.Contains("GMM: loading config file failed (", Load("<GayMarriageModConfig><maxagemale>old</maxagemale>"));
			// The defaults are mode Neither, male 40 and female 35.
			Assert.Equal((PregnancyMode.Neither, 40, 35), Settings());
		}
		finally
		{
			property.SetValue(null, config);
		}
	}

	[Fact]
	public void SameSexCoupleIsSuitable() =>
		Assert.True(new DefaultMarriageModel().IsCoupleSuitableForMarriage(NewHero(false), NewHero(false)));

	[Fact]
	public void SuitabilityRefusesTwoLeadersKinAndTheMarried()
	{
		var model = new DefaultMarriageModel();
		var (a, b) = (NewHero(true), NewHero(true));
		// With one clan leader the pair is still suitable, but once b also leads, the pair is
		// refused.
		a.Clan.Leader = a;
		Assert.True(model.IsCoupleSuitableForMarriage(a, b));
		b.Clan.Leader = b;
		Assert.False(model.IsCoupleSuitableForMarriage(a, b));

		var ancestor = NewHero(true);
		// cousin1 goes mother, grandfather, great-grandmother ancestor, and cousin2 goes father,
		// grandmother, great-grandmother ancestor, so they share a great-grandparent and are
		// refused. cousin1's child is one generation further from ancestor and is accepted.
		var cousin1 = NewHero(true, NewHero(false, null, NewHero(true, ancestor)));
		var cousin2 = NewHero(true, null, NewHero(false, NewHero(true, ancestor)));
		Assert.False(model.IsCoupleSuitableForMarriage(cousin1, cousin2));
		Assert.True(model.IsCoupleSuitableForMarriage(NewHero(true, cousin1), cousin2));

		cousin1.Spouse = NewHero(false);
		Assert.False(model.IsCoupleSuitableForMarriage(cousin1, NewHero(true)));
	}

	[Fact]
	public void MaximumAgesAreRaisedNeverLowered()
	{
		var model = new DefaultMarriageModel();
		// The loaded 60 and 50 lie above the stub game's 30. When set to 20, the model still gives
		// 30, so the larger value wins; the last line puts back the loaded ages.
		Assert.Equal((60, 50), (model.MaximumMarriageAgeMale, model.MaximumMarriageAgeFemale));
		var config = GayMarriageSubModule.Config;
		(config.maxAgeMale, config.maxAgeFemale) = (20, 20);
		Assert.Equal((30, 30), (model.MaximumMarriageAgeMale, model.MaximumMarriageAgeFemale));
		(config.maxAgeMale, config.maxAgeFemale) = (60, 50);
	}

	/// <summary>
	/// Calls the private courtship condition, which also sets FLIRTATION_LINE as it runs.
	/// </summary>
	private static bool CanOpenCourtship() => (bool) typeof(RomanceCampaignBehavior)
		.GetMethod("conversation_player_can_open_courtship_on_condition", BindingFlags.NonPublic | BindingFlags.Instance)
		.Invoke(new RomanceCampaignBehavior(), null);

	[Fact]
	public void CourtshipOpensWithALord()
	{
		Talk(NewHero(false), NewHero(false));
		Assert.True(CanOpenCourtship());
		// Between two men the line is the mod's own id, not one of the game's.
		Assert.StartsWith("{=gmm_lord_flirt}", MBTextManager.Variables["FLIRTATION_LINE"]);
		// A wanderer belongs to no clan; the player leads one.
		Talk(NewHero(false), new Hero());
		Hero.MainHero.Clan.Leader = Hero.MainHero;
		Assert.True(CanOpenCourtship());
	}

	[Fact]
	public void CourtshipLinesAndWhenItStaysShut()
	{
		// The two women here get the game's line first. Storing FailedInPracticalities for the
		// pair, which GetRomanticLevel looks up in either order, switches the line to the other
		// id.
		var lady = Talk(NewHero(true), NewHero(true));
		Assert.True(CanOpenCourtship());
		Assert.StartsWith("{=v1hC6Aem}", MBTextManager.Variables["FLIRTATION_LINE"]);
		Romance.Levels[(Hero.MainHero, lady)] = Romance.RomanceLevelEnum.FailedInPracticalities;
		Assert.True(CanOpenCourtship());
		Assert.StartsWith("{=4iTaEZKg}", MBTextManager.Variables["FLIRTATION_LINE"]);

		lady.Spouse = NewHero(false);
		// A married partner keeps courtship shut, and so does a new male partner from a
		// minor-faction clan.
		Assert.False(CanOpenCourtship());
		Talk(Hero.MainHero, NewHero(false)).Clan.IsMinorFaction = true;
		Assert.False(CanOpenCourtship());
	}

	[Fact]
	public void ModLinesReplaceTheGamesLines()
	{
		// The stub's GetLocalizedText returns the text after the id, so these show the mod's
		// replacement for two ids, while any other id passes through unchanged.
		Assert.Contains("can make a name for", MBTextManager.GetLocalizedText("{=YNBm3LkC}a name for"));
		Assert.Contains("my own rank.", MBTextManager.GetLocalizedText("{=YRN4RBeI}your rank."));
		Assert.Equal("Hello", MBTextManager.GetLocalizedText("{=other}Hello"));
	}

	[Fact]
	public void UnmarriedLordWillFlirt() => Assert.True(Romance.WillFlirtWithPlayer(Talk(NewHero(false), NewHero(false))));

	[Fact]
	public void NoFlirtWhenMarriedAtWarOrUnattracted()
	{
		var lady = Talk(NewHero(false), NewHero(true));
		// Attraction must exceed 70, so 70 fails and 71 passes. The next two asserts then fail
		// only because the player is married, and then only because the two clans are at war.
		lady.Attraction = 70;
		Assert.False(Romance.WillFlirtWithPlayer(lady));
		lady.Attraction = 71;
		Hero.MainHero.Spouse = NewHero(true);
		Assert.False(Romance.WillFlirtWithPlayer(lady));
		Hero.MainHero.Spouse = null;
		lady.Clan.Enemies.Add(Hero.MainHero.Clan);
		Assert.False(Romance.WillFlirtWithPlayer(lady));
	}

	// Marries the two, lets them visit and runs a daily check; returns who is pregnant.
	private static Hero Pregnant(PregnancyMode mode, Hero spouse1, Hero spouse2)
	{
		GayMarriageSubModule.Config.pregnancy = mode;
		(spouse1.Spouse, spouse2.Spouse) = (spouse2, spouse1);
		var behavior = new PregnancyCampaignBehavior();
		behavior.OnSpouseVisit(spouse1, spouse2);
		behavior.DailyTick();
		// This sets back the loaded mode so that later tests see Me again.
		GayMarriageSubModule.Config.pregnancy = PregnancyMode.Me;
		return spouse1.IsPregnant ? spouse1 : spouse2.IsPregnant ? spouse2 : null;
	}

	[Fact]
	public void PlayerIsPregnantWhenConfigSaysMe()
	{
		Hero.MainHero = NewHero(false);
		// Two men with the player in the couple and mode Me, so the player conceives.
		Assert.Same(Hero.MainHero, Pregnant(PregnancyMode.Me, NewHero(false), Hero.MainHero));
	}

	[Fact]
	public void PregnancyFollowsModeForPlayersSameSexCoupleElseTheWoman()
	{
		var partner = NewHero(true);
		Hero.MainHero = NewHero(true);
		// For a female same-sex couple with the player, MyPartner gives the partner and Neither
		// gives nobody.
		Assert.Same(partner, Pregnant(PregnancyMode.MyPartner, Hero.MainHero, partner));
		Hero.MainHero = NewHero(true);
		Assert.Null(Pregnant(PregnancyMode.Neither, Hero.MainHero, NewHero(true)));
		var woman = NewHero(true);
		// In a mixed couple the woman conceives whatever the mode, whether the player is the man
		// here or, on the next line, is not in the couple at all.
		Assert.Same(woman, Pregnant(PregnancyMode.Me, woman, Hero.MainHero = NewHero(false)));
		woman = NewHero(true);
		Assert.Same(woman, Pregnant(PregnancyMode.MyPartner, NewHero(false), woman));
	}
}
