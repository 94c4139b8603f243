/*
 * Loads an XML config when the module loads, then applies Harmony patches to the game's marriage,
 * romance, text and pregnancy logic. OnSubModuleLoad reads config.xml into the static Config, then
 * PatchAll applies every [HarmonyPatch] class in this assembly. The age postfixes and the
 * pregnancy prefix read Config: a null Config leaves ages unchanged and counts as Neither for
 * pregnancy. A prefix that returns false replaces the game method entirely, while the text prefix
 * returns true and only swaps its argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using System.Runtime.Serialization;
using Debug = TaleWorlds.Library.Debug;
using System.Xml;
using TaleWorlds.CampaignSystem.SandBox.GameComponents;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace GayMarriageMod
{
	/// <summary>
	/// DataContractSerializer does not run field initializers, so an element missing from the file
	/// leaves 0 or PregnancyMode.Default rather than the defaults written here. By default it also
	/// expects elements in alphabetical order: maxagefemale, maxagemale, pregnancy.
	/// </summary>
	[DataContract(Namespace = "")]
	public class GayMarriageModConfig
	{
		[DataMember(Name = "pregnancy", IsRequired = false)]
		public PregnancyMode pregnancy = PregnancyMode.Neither;

		[DataMember(Name = "maxagemale", IsRequired = false)]
		public int maxAgeMale = 40;

		[DataMember(Name = "maxagefemale", IsRequired = false)]
		public int maxAgeFemale = 35;
	}

	/// <summary>
	/// Applies only to same-sex couples that include the player. Default uses the game's rule that
	/// the female spouse conceives, Neither blocks pregnancy, Me picks the player, and MyPartner
	/// picks the spouse.
	/// </summary>
	public enum PregnancyMode
	{
		Default,
		Neither,
		Me,
		MyPartner
	}

	public class GayMarriageSubModule : MBSubModuleBase
	{
		private static string DataPath => Path.Combine(TaleWorlds.Library.BasePath.Name, "Modules", "GayMarriage", "ModuleData");

		public static GayMarriageModConfig Config { get; private set; }

		private static void LogError(string msg, Exception exception = null)
		{
			if (exception != null)
			{
				msg = $"{msg} ({exception.Message})";
			}
			Debug.PrintError(msg, exception?.StackTrace, 17592186044416);
		}
		
		protected override void OnSubModuleLoad()
		{
			base.OnSubModuleLoad();
			var configPath = Path.Combine(DataPath, "config.xml");
			// If the file is absent, Config stays null and the patches fall back to game ages and
			// no pregnancy.
			if (File.Exists(configPath)) {
				try {
					using (StreamReader reader = File.OpenText(configPath))
					{
						using (XmlReader xmlReader = XmlReader.Create(reader))
						{
							if (new DataContractSerializer(typeof(GayMarriageModConfig)).ReadObject(xmlReader) is GayMarriageModConfig config) {
								Config = config;
							} else {
								// A result that is not a config leaves Config unchanged.
								LogError("GMM: failed to read config file");
							}
						}
					}
				} catch (Exception exception) {
					LogError("GMM: loading config file failed", exception);
					// Defaults are substituted only after an exception, and only if nothing was
					// assigned before it.
					if (Config == null) {
						Config = new GayMarriageModConfig();
					}
				}
			}


			try
			{
				var harmony = new Harmony(typeof(GayMarriageSubModule).FullName);
				try
				{
					harmony.PatchAll();
				}
				finally
				{
					// Runs even if PatchAll throws partway, so the log shows which patches were
					// applied before the failure.
					foreach (var patched in harmony.GetPatchedMethods())
					{
						Debug.Print($"GMM: patched {patched}", color: Debug.DebugColor.White);
					}
				}
			}
			catch (Exception exception)
			{
				LogError("GMM: patching failed", exception);
			}
		}
	}

	[HarmonyPatch(typeof(DefaultMarriageModel), "IsCoupleSuitableForMarriage")]
	public class DefaultMarriageModelIsCoupleSuitablePatch
	{
		/// <summary>
		/// Returns false so the game's own check is skipped. A couple qualifies when both are
		/// individually suitable, they share no ancestor within three generations, and they are not
		/// both clan leaders. Two clan leaders fail, while a clanless hero counts as a non-leader
		/// because Clan?.Leader is null.
		/// </summary>
		public static bool Prefix(
			ref bool __result,
			DefaultMarriageModel __instance,
			Hero __0, // Hero character1
			Hero __1  // Hero character2
		) {
			var character1 = __0;
			var character2 = __1;

			var character1Suitable = __instance.IsSuitableForMarriage(character1);
			var character2Suitable = __instance.IsSuitableForMarriage(character2);
			var differentClans = character1.Clan?.Leader != character1 || character2.Clan?.Leader != character2;
			// Each set includes the hero itself, so siblings (sharing parents) and a hero paired
			// with their own parent or grandparent are both rejected. At depth 3 each set holds up
			// to 15 heroes: self, 2 parents, 4 grandparents and 8 great-grandparents.
			var noSharedAncestors = !Ancestors(character1, 3).Intersect(Ancestors(character2, 3)).Any();

			__result = differentClans && noSharedAncestors && character1Suitable && character2Suitable;

			return false;
		}

		/// <summary>
		/// Yields the hero, then the mother's line, then the father's line, recursively. A null
		/// parent ends that branch, and n of 0 yields only the hero. Duplicates from shared lineage
		/// are harmless because Intersect compares sets.
		/// </summary>
		private static IEnumerable<Hero> Ancestors(Hero hero, int n)
		{
			if (hero == null) {
				yield break;
			}
			yield return hero;
			if (n <= 0) {
				yield break;
			}
			foreach (var x in Ancestors(hero.Mother, n - 1)) {
				yield return x;
			}
			foreach (var x in Ancestors(hero.Father, n - 1)) {
				yield return x;
			}
		}
	}
	
	[HarmonyPatch(typeof(DefaultMarriageModel), "MaximumMarriageAgeMale", MethodType.Getter)]
	public static class DefaultMarriageModelPatchMaxAgeMale
	{
		/// <summary>
		/// Can only raise the game's limit. With a config of 40 and a game value of 45 the result
		/// stays 45, and with a game value of 30 it becomes 40.
		/// </summary>
		public static void Postfix(ref int __result) {
			if (GayMarriageSubModule.Config != null) {
				__result = Math.Max(GayMarriageSubModule.Config.maxAgeMale, __result);
			}
		}
	}
	
	[HarmonyPatch(typeof(DefaultMarriageModel), "MaximumMarriageAgeFemale", MethodType.Getter)]
	public static class DefaultMarriageModelPatchMaxAgeFemale
	{
		public static void Postfix(ref int __result) {
			if (GayMarriageSubModule.Config != null) {
				__result = Math.Max(GayMarriageSubModule.Config.maxAgeFemale, __result);
			}
		}
	}
	
	[HarmonyPatch(typeof(RomanceCampaignBehavior), "conversation_player_can_open_courtship_on_condition")]
	public static class RomanceCampaignBehaviorCanOpenCourtshipConditionPatch
	{
		public static bool Prefix(ref bool __result)
		{
			__result = CanOpenFlirt();

			return false;
		}
		
		// CanOpenFlirt from RomanceCampaignBehavior, but changed to allow for player-to-(male)-lord flirtation
		private static bool CanOpenFlirt()
		{
			var hero = Hero.MainHero;
			var oneToOneConversationHero = Hero.OneToOneConversationHero;
			// Heroes in minor factions are never offered courtship.
			if (oneToOneConversationHero == null || oneToOneConversationHero.MapFaction?.IsMinorFaction == true) {
				return false;
			}

			if (!Romance.MarriageCourtshipPossibility(hero, oneToOneConversationHero)) {
				return false;
			}

			// The failed levels offer a retry line, Untested offers an opening line, and every
			// other level falls through to false.
			switch (Romance.GetRomanticLevel(hero, oneToOneConversationHero)) {
				case Romance.RomanceLevelEnum.FailedInCompatibility:
				case Romance.RomanceLevelEnum.FailedInPracticalities: {
					var flirtationLine = oneToOneConversationHero.IsFemale ?
						"{=4iTaEZKg}My lady, would you give me another chance to prove myself?" :
						"{=2WnhUBMM}My lord, would you give me another chance to prove myself?";
					MBTextManager.SetTextVariable("FLIRTATION_LINE", flirtationLine);
					return true;
				}
				case Romance.RomanceLevelEnum.Untested: {
					var flirtationLine = oneToOneConversationHero.IsFemale ?
						"{=v1hC6Aem}My lady, I wish to profess myself your most ardent admirer." :
						"{=gmm_lord_flirt}My lord, I note that you are not yet married.";
					MBTextManager.SetTextVariable("FLIRTATION_LINE", flirtationLine);
					return true;
				}
			}

			return false;
		}
	}
	
	[HarmonyPatch(typeof(MBTextManager), "GetLocalizedText")]
	public static class MBTextManagerGetLocalizedTextPatch
	{
		/// <summary>
		/// Keys are the game's own text IDs. Each replacement carries its own gmm_ ID and chooses
		/// wording from PLAYER.GENDER.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, string> replacements = new Dictionary<string, string>
		{
			{     "YNBm3LkC",      "{=gmm_YNBm3LkC}I feel lucky to live in an age when a valiant warrior can make a name for {?PLAYER.GENDER}herself{?}himself{\\?}." },
			{     "YRN4RBeI", "{=gmm_YRN4RBeI}Very well, {?PLAYER.GENDER}madame{?}sir{\\?}, but I would have you know... I intend to marry someone of my own rank." }
		};

		public static bool Prefix(ref string text)
		{
			// GetID takes the ID from the text's {=...} prefix. Returning true lets the original
			// method localize the replaced string.
			var id = new TextObject(text).GetID();
			
			if (replacements.TryGetValue(id, out var replacement))
			{
				text = replacement;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(Romance), "WillFlirtWithPlayer")]
	public static class RomanceWillFlirtWithPlayerPatch
	{
		public static bool Prefix(
			ref bool __result,
			Hero hero
		) {
			// Ignores the gender of both heroes. Attraction must exceed 70, so exactly 70 fails,
			// and neither hero may already be married.
			__result =
				CharacterObject.OneToOneConversationCharacter != null &&
				!FactionManager.IsAtWarAgainstFaction(hero.MapFaction, Hero.MainHero.MapFaction) &&
				Romance.GetAttractionValueAsPercent(hero, Hero.MainHero) > 70 &&
				hero.Spouse == null && Hero.MainHero.Spouse == null;
			return false;
		}
	}

	[HarmonyPatch(typeof(PregnancyCampaignBehavior), "CheckNewPregnancies")]
	public static class PregnancyCampaignBehaviorCheckNewPregnanciesPatch
	{
		/// <summary>
		/// These members are private to the behavior, so they are read through reflection.
		/// </summary>
		private static readonly FieldInfo spouseVisitsField;
		private static readonly FieldInfo spouse1Field;
		private static readonly FieldInfo spouse2Field;

		static PregnancyCampaignBehaviorCheckNewPregnanciesPatch()
		{
			spouseVisitsField = AccessTools.Field(typeof(PregnancyCampaignBehavior), "_spouseVisits");
			var innerType = AccessTools.Inner(typeof(PregnancyCampaignBehavior), "SpouseVisit");
			spouse1Field = AccessTools.Field(innerType, "Spouse1");
			spouse2Field = AccessTools.Field(innerType, "Spouse2");
		}

		private static Hero GetMother(Hero spouse1, Hero spouse2)
		{
			// The config applies only when the player is one of the spouses and both have the same
			// gender. For example, a female player with a female spouse and Me gives the player.
			// Every other couple uses Default, which returns spouse1 if female and spouse2
			// otherwise.
			var mode = (spouse1.IsHumanPlayerCharacter || spouse2.IsHumanPlayerCharacter) && spouse1.IsFemale == spouse2.IsFemale ? (GayMarriageSubModule.Config?.pregnancy ?? PregnancyMode.Neither) : PregnancyMode.Default;
			return mode switch
			{
				PregnancyMode.Me => (spouse1.IsHumanPlayerCharacter ? spouse1 : (spouse2.IsHumanPlayerCharacter ? spouse2 : null)),
				PregnancyMode.MyPartner => (spouse1.IsHumanPlayerCharacter ? spouse2 : (spouse2.IsHumanPlayerCharacter ? spouse1 : null)),
				PregnancyMode.Neither => null,
				_ => spouse1.IsFemale ? spouse1 : spouse2,
			};

		}
		
		public static bool Prefix(PregnancyCampaignBehavior __instance)
		{
			// The private collection is read as a non-generic ICollection so that the inner
			// element type never needs to be named.
			var spouseVisits = (ICollection) spouseVisitsField.GetValue(__instance);
			var model = Campaign.Current.Models.PregnancyModel;
			foreach (var item in spouseVisits)
			{
				var spouse1 = (Hero) spouse1Field?.GetValue(item);
				var spouse2 = (Hero) spouse2Field?.GetValue(item);
				// This also covers a reflection lookup that failed, since the ?. leaves the spouse
				// null.
				if (spouse1 == null || spouse2 == null)
				{
					continue;
				}

				var mother = GetMother(spouse1, spouse2);
				if (mother == null || mother.IsPregnant || mother.IsDead)
				{
					continue;
				}

				// Rolls up to DailyPregnancyCheckCount times. The break stops the loop after the
				// first success, so one visit cannot apply pregnancy twice.
				for (var i = 0; i < model.DailyPregnancyCheckCount; i++)
				{
					if (MBRandom.RandomFloat <= model.GetDailyChanceOfPregnancyForHero(mother))
					{
						TaleWorlds.CampaignSystem.Actions.MakePregnantAction.Apply(mother);
						break;
					}
				}
			}

			return false;
		}
	}
}
