using System;
using HarmonyLib;
using UnityEngine;
namespace TrueFinalAscent;
///<summary>The Snowflake color: unlocked when a run ends at the goal with the local character alive, outside a custom run, and the active chain holds an ascending Alpine block at the top percent. Checked after RPCEndGame, in a finalizer.</summary>
[HarmonyPatch(typeof(Character),nameof(Character.RPCEndGame))]internal static class AscentSnowWinPatch{const string Tag="[FinalAscent]";const int Wanted=500;
///<summary>Runs the check whether or not the original threw, and passes its exception on.</summary>
static Exception Finalizer(Exception __exception){Check();return __exception;}static void Check(){try{if(!FinalAscentChain.Active){return;}var c=Character.localCharacter;if(c==null){return;}var reached=false;foreach(var b in FinalAscentChain.Run){reached|=b.Kind==ChainKind.Alpine&&b.Mod==null&&b.Form==EndgameForm.Peak&&b.Percent>=Wanted;}string why=!reached?"ascending Alpine at "+Wanted+" % (chain "+FinalAscentChain.Token+")":c.data!=null&&c.data.dead?"alive at the goal (was dead)":!Character.CheckWinCondition(c)?"won personally (not at the goal)":RunSettings.IsCustomRun?"no custom run (was Custom Run)":null;if(why!=null){Plugin.Log.LogInfo(Tag+" Snowflake color: not unlocked - missing: "+why+".");return;}if(AscentTitle.SnowDone){Plugin.Log.LogInfo(Tag+" Snowflake color: all conditions met - was already unlocked.");return;}AscentTitle.MarkSnowDone();}catch(Exception e){Plugin.Log.LogWarning(Tag+" Win check for the Snowflake color: "+e.Message);}}}
