// Stand-in for the game's TaleWorlds assemblies, which are not rebuilt here: only the members that
// the mod calls or patches, plus what a start or a test needs to set up heroes and read results.
// The originals that the mod patches keep the rule that it lifts: opposite-sex couples only.
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.SandBox.GameComponents;
using TaleWorlds.Core;

namespace TaleWorlds.Library
{
	public static class BasePath
	{
		public static string Name { get; set; } = Environment.CurrentDirectory;
	}

	public static class Debug
	{
		public enum DebugColor { White }

		public static void PrintError(string message, string stackTrace = null, ulong debugFilter = 0) =>
			Console.WriteLine($"{message}\n{stackTrace}");

		public static void Print(string message, int logLevel = 0, DebugColor color = DebugColor.White) =>
			Console.WriteLine(message);
	}
}

namespace TaleWorlds.MountAndBlade
{
	public abstract class MBSubModuleBase
	{
		protected virtual void OnSubModuleLoad() { }
	}
}

namespace TaleWorlds.Core
{
	public static class MBRandom
	{
		private static readonly Random random = new Random();
		public static float RandomFloat => (float) random.NextDouble();
	}
}

namespace TaleWorlds.Localization
{
	public class TextObject
	{
		private readonly string text;
		public TextObject(string text) => this.text = text ?? "";
		public string GetID() => text.StartsWith("{=") ? text.Substring(2, text.IndexOf('}') - 2) : "";
	}

	public static class MBTextManager
	{
		public static readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
		public static void SetTextVariable(string name, string text) => Variables[name] = text;
		public static string GetLocalizedText(string text) =>
			text.StartsWith("{=") ? text.Substring(text.IndexOf('}') + 1) : text;
	}
}

namespace TaleWorlds.CampaignSystem
{
	public class Hero
	{
		public static Hero MainHero, OneToOneConversationHero;
		public Clan Clan;
		public Hero Mother, Father, Spouse;
		public bool IsFemale, IsPregnant, IsDead;
		public int Attraction;
		public readonly CharacterObject CharacterObject = new CharacterObject();
		public Clan MapFaction => Clan;
		public bool IsHumanPlayerCharacter => this == MainHero;
	}

	public class Clan
	{
		public Hero Leader;
		public bool IsMinorFaction;
		public readonly HashSet<Clan> Enemies = new HashSet<Clan>();
	}

	public class CharacterObject
	{
		public static CharacterObject OneToOneConversationCharacter => Hero.OneToOneConversationHero?.CharacterObject;
	}

	public static class FactionManager
	{
		// A hero with no faction is at war with nobody.
		public static bool IsAtWarAgainstFaction(Clan a, Clan b) => a != null && b != null && (a.Enemies.Contains(b) || b.Enemies.Contains(a));
	}

	public static class Romance
	{
		public enum RomanceLevelEnum { Untested, FailedInCompatibility, FailedInPracticalities }

		public static readonly Dictionary<(Hero, Hero), RomanceLevelEnum> Levels = new Dictionary<(Hero, Hero), RomanceLevelEnum>();

		public static bool MarriageCourtshipPossibility(Hero a, Hero b) =>
			Campaign.Current.Models.MarriageModel.IsCoupleSuitableForMarriage(a, b) && !FactionManager.IsAtWarAgainstFaction(a.MapFaction, b.MapFaction);

		public static RomanceLevelEnum GetRomanticLevel(Hero a, Hero b) =>
			Levels.TryGetValue((a, b), out var level) || Levels.TryGetValue((b, a), out level) ? level : RomanceLevelEnum.Untested;

		public static int GetAttractionValueAsPercent(Hero hero, Hero other) => hero.Attraction;

		public static bool WillFlirtWithPlayer(Hero hero) =>
			hero.IsFemale != Hero.MainHero.IsFemale && hero.Spouse == null && GetAttractionValueAsPercent(hero, Hero.MainHero) > 70;
	}

	public class Campaign
	{
		public static Campaign Current { get; } = new Campaign();
		public GameModels Models { get; } = new GameModels();
	}

	public class GameModels
	{
		public DefaultMarriageModel MarriageModel { get; } = new DefaultMarriageModel();
		public PregnancyModel PregnancyModel { get; } = new PregnancyModel();
	}

	/// <summary>
	/// This stub's chance is only ever zero or one, so one daily check decides the outcome, while
	/// the game's pregnancy model works out a fractional chance from the hero.
	/// </summary>
	public class PregnancyModel
	{
		public int DailyPregnancyCheckCount => 2;
		// A married hero who is alive conceives at a check.
		public float GetDailyChanceOfPregnancyForHero(Hero hero) => hero.Spouse != null && !hero.IsDead ? 1 : 0;
	}
}

namespace TaleWorlds.CampaignSystem.Actions
{
	public static class MakePregnantAction
	{
		public static void Apply(Hero hero) => hero.IsPregnant = true;
	}
}

namespace TaleWorlds.CampaignSystem.SandBox.GameComponents
{
	public class DefaultMarriageModel
	{
		public bool IsSuitableForMarriage(Hero hero) => hero.Spouse == null && !hero.IsDead;

		public bool IsCoupleSuitableForMarriage(Hero a, Hero b) =>
			a.IsFemale != b.IsFemale && IsSuitableForMarriage(a) && IsSuitableForMarriage(b);

		public int MaximumMarriageAgeMale => 30;
		public int MaximumMarriageAgeFemale => 30;
	}
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors
{
	public class RomanceCampaignBehavior
	{
		private bool conversation_player_can_open_courtship_on_condition() =>
			Hero.OneToOneConversationHero.IsFemale != Hero.MainHero.IsFemale &&
			Romance.MarriageCourtshipPossibility(Hero.MainHero, Hero.OneToOneConversationHero);
	}

	public class PregnancyCampaignBehavior
	{
		private class SpouseVisit
		{
			public Hero Spouse1, Spouse2;
		}

		private readonly List<SpouseVisit> _spouseVisits = new List<SpouseVisit>();

		public void OnSpouseVisit(Hero spouse1, Hero spouse2) =>
			_spouseVisits.Add(new SpouseVisit { Spouse1 = spouse1, Spouse2 = spouse2 });

		public void DailyTick() => CheckNewPregnancies();

		private void CheckNewPregnancies()
		{
			foreach (var visit in _spouseVisits)
			{
				var woman = visit.Spouse1.IsFemale ? visit.Spouse1 : visit.Spouse2;
				if (visit.Spouse1.IsFemale != visit.Spouse2.IsFemale && MBRandom.RandomFloat < Campaign.Current.Models.PregnancyModel.GetDailyChanceOfPregnancyForHero(woman))
				{
					Actions.MakePregnantAction.Apply(woman);
				}
			}
		}
	}
}
