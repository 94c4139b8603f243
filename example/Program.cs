// Does the game's part: loads the module that Modules/GayMarriage/SubModule.xml names, under
// BasePath (the current directory: run it from the repository root), then plays one short scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Library;
using TaleWorlds.Localization;

// Reads the DLL name and entry class from the module's SubModule.xml, loads that assembly and runs
// its protected OnSubModuleLoad on a fresh instance through reflection, as the game would at
// start-up. Every later query runs against whatever that load changed in the game classes. It then
// sets up two male heroes from separate clans as player and conversation partner. It prints what
// the marriage model, courtship condition, flirting check and one dialogue line give, then marries
// the two and runs one daily pregnancy check.
var subModule = XDocument.Load(Path.Combine(BasePath.Name, "Modules", "GayMarriage", "SubModule.xml")).Descendants("SubModule").First();
// Each element named here must exist and carry a value attribute, or the dereference throws.
string Value(string name) => subModule.Element(name).Attribute("value").Value;
// The DLL is looked up beside this program's own binary, not under Modules, so it has to be in the
// build output folder.
var type = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Value("DLLName"))).GetType(Value("SubModuleClassType"));
// The method is protected, hence NonPublic with Instance.
type.GetMethod("OnSubModuleLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Activator.CreateInstance(type), null);

// The player and an unmarried lord from another clan, both men.
var player = Hero.MainHero = new Hero { Clan = new Clan() };
// Neither hero sets IsFemale, so both are male; an Attraction of 80 clears the strict 70 that
// WillFlirtWithPlayer requires.
var lord = Hero.OneToOneConversationHero = new Hero { Clan = new Clan(), Attraction = 80 };
var model = Campaign.Current.Models.MarriageModel;
Console.WriteLine($"Suitable for marriage: {model.IsCoupleSuitableForMarriage(player, lord)}");
Console.WriteLine($"Maximum marriage age: male {model.MaximumMarriageAgeMale}, female {model.MaximumMarriageAgeFemale}");
// Invoke returns the private condition's bool boxed, which prints as True or False.
var courtship = typeof(RomanceCampaignBehavior).GetMethod("conversation_player_can_open_courtship_on_condition", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new RomanceCampaignBehavior(), null);
// GetValueOrDefault gives null, printed as nothing, if no code set FLIRTATION_LINE.
Console.WriteLine($"Courtship opens: {courtship}, FLIRTATION_LINE: {MBTextManager.Variables.GetValueOrDefault("FLIRTATION_LINE")}");
Console.WriteLine($"Will flirt: {Romance.WillFlirtWithPlayer(lord)}");
Console.WriteLine($"Dialogue line YNBm3LkC: {MBTextManager.GetLocalizedText("{=YNBm3LkC}")}");

(player.Spouse, lord.Spouse) = (lord, player);
var pregnancy = new PregnancyCampaignBehavior();
// The visit must be registered first, because DailyTick only checks recorded visits.
pregnancy.OnSpouseVisit(player, lord);
pregnancy.DailyTick();
Console.WriteLine($"Pregnant after a daily check: {(player.IsPregnant ? "the player" : lord.IsPregnant ? "the lord" : "nobody")}");
