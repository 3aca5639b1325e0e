/*
 * Extends another assembly's item tooltip and runic anvil window through Harmony patches whose
 * targets are found by reflection. A postfix on the tooltip's Build records which item each
 * returned model belongs to, and rewrites the model's Kind text to show drop-plus-extra item
 * levels and a base-plus-bonus potential. A transpiler on Show inserts a call just before the
 * model's Corrupted field is read. That call uses the recorded item to add a crystal info section
 * or a corruption omen. Other patches split the anvil's potential text and replace the wiki tip of
 * potential links.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree;
using PassiveTree.UI;
using PathofValheimanLevelPlus.Progression;
using TMPro;
using UnityEngine;
namespace PathofValheimanLevelPlus
{
    internal static class TooltipBridge
    {
        /// <summary>
        /// Keys are the models returned by Build. The weak keys let an entry vanish with its model,
        /// and Draw adds nothing for a model it never saw built.
        /// </summary>
        static readonly ConditionalWeakTable<object, Owner> Owners = new ConditionalWeakTable<object,Owner>();
        private sealed class Owner { public ItemDrop.ItemData Item; }
        static MethodInfo open,line,done,anvilTarget,wikiPlain;
        static FieldInfo font,width,y,kind,corrupted,anvilPotential;
        internal static void Initialize(Harmony harmony)
        {
            Assembly pov=typeof(Progress).Assembly; Type type=pov.GetType("PassiveTree.UI.ItemTooltip",true);
            Type sheet=type.GetNestedType("Sheet",BindingFlags.Public|BindingFlags.NonPublic), model=type.GetNestedType("Model",BindingFlags.Public|BindingFlags.NonPublic), tips=type.GetNestedType("WikiTip",BindingFlags.Public|BindingFlags.NonPublic);
            MethodInfo show=AccessTools.DeclaredMethod(tips,"ShowWikiTip",new[]{typeof(String),typeof(Vector2)}); wikiPlain=AccessTools.DeclaredMethod(tips,"Plain",new[]{typeof(String),typeof(String),typeof(Vector2)});
            open=AccessTools.Method(sheet,"Open"); line=AccessTools.Method(sheet,"Line"); done=AccessTools.Method(sheet,"Done");
            font=AccessTools.Field(sheet,"F"); width=AccessTools.Field(sheet,"W"); y=AccessTools.Field(sheet,"Y"); kind=AccessTools.Field(model,"Kind"); corrupted=AccessTools.Field(model,"Corrupted");
            Type anvilType=pov.GetType("PassiveTree.UI.RunicAnvilWindow",true);
            Type[] containerArgs=new[]{typeof(Container)};
            MethodInfo draw=AccessTools.Method(anvilType,"Draw",containerArgs);
            anvilPotential=AccessTools.Field(anvilType,"potentialText");
            anvilTarget=AccessTools.Method(pov.GetType("PassiveTree.RunicCraft.Anvil",true),"Target",containerArgs);
            // Every member is checked before any patch is applied, so a missing member stops setup
            // with no patch in place.
            if(open==null||line==null||done==null||font==null||width==null||y==null||kind==null||corrupted==null||draw==null||anvilPotential==null||anvilTarget==null||show==null||wikiPlain==null)
                throw new MissingMemberException("PoV 설명창 행 연결을 확인할 수 없습니다.");
            harmony.Patch(AccessTools.Method(type,"Build"),postfix:new HarmonyMethod(typeof(TooltipBridge),nameof(Built)));
            harmony.Patch(AccessTools.Method(type,"Show"),transpiler:new HarmonyMethod(typeof(TooltipBridge),nameof(BeforeCorruption)));
            harmony.Patch(draw,postfix:new HarmonyMethod(typeof(TooltipBridge),nameof(AnvilDrawn)));
            harmony.Patch(show,prefix:new HarmonyMethod(typeof(TooltipBridge),nameof(ShowCrystalChances)));
        }

        static void Built(ItemDrop.ItemData __0, object __result)
        {
            if(__0==null || __result==null) return;
            // ConditionalWeakTable.Add throws on an existing key, so an earlier entry for the same
            // model is removed first.
            Owners.Remove(__result);
            Owners.Add(__result,new Owner { Item=__0 });
            string value=kind.GetValue(__result) as string ?? "";
            if(ProgressionSystem.UsesLevelPlusLevels(__0))
            {
                int drop,extra;
                // A drop level of 12 with extra 3 gives "12+3". Without stored drop levels, only
                // the displayed level is shown.
                string itemLevel=ProgressionSystem.TryGetDropLevels(__0,out drop,out extra) ? Number(drop)+"+"+Number(extra) : Number(ProgressionSystem.DisplayedLevel(__0));
                string level=L.Id("ui.item.item-level","Item level {0}");
                // The localized template is escaped and its placeholder becomes a digit run, so an
                // existing "Item level 12" in Kind is matched and replaced whole.
                string token=Regex.Escape(level).Replace(Regex.Escape("{0}"),"[0-9]+");
                string wanted=String.Format(CultureInfo.InvariantCulture,level,itemLevel);
                // The replacement is a lambda so the text goes in literally rather than being
                // parsed for substitution tokens. With no match, the level is appended after a
                // separator, or used alone when Kind is empty.
                value=Regex.IsMatch(value,token) ? Regex.Replace(value,token,m=>wanted)
                    : String.IsNullOrEmpty(value) ? wanted : value+"  ·  "+wanted;
            }
            int bonus=CrystalSystem.PotentialBonus(__0);
            string potential=L.Id("ui.item.potential","Potential {0}");
            value=SplitPotential(value,potential,bonus,true,__0);
            kind.SetValue(__result,value);
        }
        static string Number(int value)=>value.ToString(CultureInfo.InvariantCulture);
        static string SplitPotential(string text,string template,int bonus,bool colored,ItemDrop.ItemData linkedItem=null)
        {
            string token=Regex.Escape(template);
            // Tooltip text wraps "current / maximum" in a color tag, while the anvil template has
            // separate {0} and {1}. In both forms only the maximum is captured by name.
            token=colored ? token.Replace(Regex.Escape("{0}"),"<color=#[0-9a-fA-F]+>[0-9]+ / (?<maximum>[0-9]+)</color>")
                : token.Replace(Regex.Escape("{0}"),"[0-9]+").Replace(Regex.Escape("{1}"),"(?<maximum>[0-9]+)");
            return Regex.Replace(text,token,match=>{
                Group maximumGroup=match.Groups["maximum"];
                string replacement=match.Value;
                int maximum;
                // With a maximum of 20 and a bonus of 5, the maximum becomes "15+5". A zero bonus,
                // or one not below the maximum, leaves the match unchanged.
                if(bonus>0 && Int32.TryParse(maximumGroup.Value,NumberStyles.None,CultureInfo.InvariantCulture,out maximum) && maximum>bonus)
                {
                    // The group index is made relative to the match, so the splice replaces only
                    // the maximum's digits.
                    int relative=maximumGroup.Index-match.Index;
                    replacement=replacement.Substring(0,relative)+Number(maximum-bonus)+"+"+Number(bonus)+replacement.Substring(relative+maximumGroup.Length);
                }
                // When an item is given, the whole match is wrapped in a link built from that
                // item, whether or not it was split.
                return linkedItem==null?replacement:"<link=\""+CrystalSystem.PotentialLink(linkedItem)+"\">"+replacement+"</link>";
            });
        }
        /// <summary>
        /// Potential links recognized by CrystalSystem get a plain tip with the chance text, and
        /// returning false skips the original ShowWikiTip. Any other link returns true and runs the
        /// original.
        /// </summary>
        static bool ShowCrystalChances(object __instance,String __0,Vector2 __1)
        {
            string body;
            if(!CrystalSystem.TryGetPotentialTip(__0,out body)) return true;
            string title=NativeItems.Text("결정 사용 확률","Crystal use chances");
            wikiPlain.Invoke(__instance,new object[]{title,body,__1});
            return false;
        }
        static void AnvilDrawn(Container __0)
        {
            // potentialText is read as a static field. Nothing changes while it is unset or empty,
            // or when the container's target has no bonus.
            TMP_Text text=anvilPotential.GetValue(null) as TMP_Text;
            if(__0==null || text==null || String.IsNullOrEmpty(text.text)) return;
            ItemDrop.ItemData lastTarget=anvilTarget.Invoke(null,new object[]{__0}) as ItemDrop.ItemData;
            int bonus=CrystalSystem.PotentialBonus(lastTarget);
            if(bonus==0) return;
            string template=L.Id("runic.ui.potential","Potential {0} / {1}");
            text.text=SplitPotential(text.text,template,bonus,false);
        }
        static IEnumerable<CodeInstruction> BeforeCorruption(IEnumerable<CodeInstruction> source)
        {
            MethodInfo draw=typeof(TooltipBridge).GetMethod(nameof(Draw),BindingFlags.NonPublic|BindingFlags.Static);
            int count=0;
            foreach(var instruction in source)
            {
                // At the Corrupted read, the model reference is on the stack. Dup copies it and
                // Ldarg_0 adds Show's first argument. Draw consumes both, leaving the original
                // reference for the field load.
                if(instruction.opcode==OpCodes.Ldfld && Equals(instruction.operand,corrupted))
                {
                    // The labels move onto the Dup, so branches that jumped to the field load now
                    // also run the inserted call.
                    var argument=new CodeInstruction(OpCodes.Dup); argument.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    yield return argument;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call,draw);
                    count++;
                }
                yield return instruction;
            }
            // Exactly one read is expected. Any other count throws, so the patch fails instead of
            // drawing sections zero or several times.
            if(count!=1) throw new InvalidOperationException("설명창의 타락 구분 위치가 검토본과 다릅니다.");
        }
        static void Draw(object model,object host)
        {
            Owner owner;
            if(!Owners.TryGetValue(model,out owner)) return;
            // Crystals always get their extra info and never the omen. Other items get the omen
            // only when a warning exists and the model is not already corrupted.
            if(CrystalSystem.IsCrystal(owner.Item))
            {
                DrawSection(host,CrystalSystem.ExtraInfo(owner.Item),1f);
                return;
            }
            else if(CrystalSystem.HasWarning(owner.Item) && !(bool)corrupted.GetValue(model))
            {
                DrawSection(host,"<color=#ff8070>"+NativeItems.Text("타락의 전조","Omen of Corruption")+"</color>",1f);
            }
        }
        static void DrawSection(object host,string text,float scale)
        {
            // Blank text draws nothing. Otherwise Open, Line and Done are called in that order on
            // the host.
            if(String.IsNullOrWhiteSpace(text)) return;
            open.Invoke(host,null);
            float font=((float)TooltipBridge.font.GetValue(host))*scale;
            float cellWidth=(float)TooltipBridge.width.GetValue(host);
            var label=line.Invoke(host,new object[]{text,font,new Color(.7f,.72f,.7f,1f),TextAlignmentOptions.Center,0f,cellWidth,(float)TooltipBridge.y.GetValue(host)}) as TextMeshProUGUI;
            // Y grows by the label's height plus 0.15 of the scaled F value, so an F of 20 adds a
            // gap of 3. A null label leaves Y unchanged.
            if(label!=null) TooltipBridge.y.SetValue(host,(float)TooltipBridge.y.GetValue(host)+label.rectTransform.sizeDelta.y+(font*.15f));
            done.Invoke(host,null);
        }
    }
}
