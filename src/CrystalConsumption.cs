/*
 * Makes one crystal use spend at most one crystal. A prefix on the other assembly's rune-target
 * handler stores the armed crystal, its target and the player's inventory in a thread-static
 * record, and a finalizer restores the previous record. Spend removes one crystal while that
 * record matches. A transpiler redirects the handler's two native Consume calls to ConsumeOnce,
 * which skips native consumption once Spend has taken the crystal from that inventory while
 * some of its stack is left.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
namespace PathofValheimanLevelPlus
{
    internal static class CrystalConsumption
    {
        /// <summary>
        /// Kept per thread. Begin saves the previous value into Harmony state, so nested uses get
        /// the outer record back.
        /// </summary>
        [ThreadStatic] static RuneUse current;
        static MethodInfo nativeConsume;
        static Func<bool> armedFromChest;
        static Action<Inventory> consume;
        private sealed class RuneUse
        {
            internal ItemDrop.ItemData Source;
            internal ItemDrop.ItemData Target;
            internal Inventory Inventory;
            internal bool FromRuneChest;
            internal bool Spent;
        }
        internal static void Initialize(Harmony harmony,Type identify)
        {
            Type runeTarget=identify.GetNestedType("RuneTarget",BindingFlags.Public|BindingFlags.NonPublic);
            MethodInfo targetPrefix=runeTarget==null?null:AccessTools.DeclaredMethod(runeTarget,"Prefix",new[]{typeof(InventoryGui),typeof(InventoryGrid),typeof(ItemDrop.ItemData)});
            nativeConsume=AccessTools.DeclaredMethod(identify,"Consume",new[]{typeof(Inventory)});
            MethodInfo armed=AccessTools.PropertyGetter(identify,"ArmedFromChest");
            if(targetPrefix==null||nativeConsume==null||armed==null)
                throw new MissingMemberException("PoV 결정 소비 위치를 확인하지 못했습니다.");
            consume=(Action<Inventory>)nativeConsume.CreateDelegate(typeof(Action<Inventory>));
            armedFromChest=(Func<bool>)armed.CreateDelegate(typeof(Func<bool>));
            harmony.Patch(targetPrefix,prefix:new HarmonyMethod(typeof(CrystalConsumption),nameof(Begin)),transpiler:new HarmonyMethod(typeof(CrystalConsumption),nameof(GuardConsumption)),finalizer:new HarmonyMethod(typeof(CrystalConsumption),nameof(End)));
        }
        static void Begin(ItemDrop.ItemData __2,out RuneUse __state)
        {
            __state=current;
            current=null;
            ItemDrop.ItemData source=NativeItems.ArmedItem();
            Inventory inventory=Player.m_localPlayer?.GetInventory();
            // A record is made only for a non-null target, an existing local inventory and a
            // crystal as the armed item. Otherwise current stays null and CanSpend refuses.
            if(__2!=null && inventory!=null && CrystalSystem.IsCrystal(source))
                current=new RuneUse { Source=source,Target=__2,Inventory=inventory,FromRuneChest=armedFromChest() };
        }
        /// <summary>
        /// As a finalizer, this runs even when the handler throws, so a record never outlives its
        /// call.
        /// </summary>
        static void End(RuneUse __state)
        {
            current=__state;
        }
        internal static bool CanSpend(ItemDrop.ItemData source,ItemDrop.ItemData target)
        {
            RuneUse use=current;
            // Source and target are compared by reference. Chest uses skip the inventory check,
            // while other uses need the crystal still in the inventory with a positive stack.
            return use!=null && use.Source==source && use.Target==target && !use.Spent
                && (use.FromRuneChest || (source.m_stack>0 && use.Inventory.ContainsItem(source)));
        }
        internal static bool Spend(ItemDrop.ItemData source,ItemDrop.ItemData target)
        {
            if(!CanSpend(source,target)) return false;
            RuneUse use=current;
            if(!use.FromRuneChest && !RemoveFromInventory(use.Inventory,source)) return false;
            // Spent is set only after removal succeeds, so a failed removal leaves the use
            // spendable.
            use.Spent=true;
            return true;
        }
        static bool RemoveFromInventory(Inventory inventory,ItemDrop.ItemData source)
        {
            int before=source.m_stack;
            try
            {
                return inventory.RemoveItem(source,1);
            }
            catch(Exception error)
            {
                // If RemoveItem throws but the crystal has left the inventory or its stack shrank
                // (say from 3 to 2), the removal happened, so the error is logged and counted as a
                // success. Otherwise the error is rethrown.
                if(inventory.ContainsItem(source) && source.m_stack>=before) throw;
                Plugin.Log?.LogWarning("결정 소비 뒤 인벤토리 알림 실패: "+error.Message);
                return true;
            }
        }
        static IEnumerable<CodeInstruction> GuardConsumption(IEnumerable<CodeInstruction> code)
        {
            MethodInfo guarded=AccessTools.DeclaredMethod(typeof(CrystalConsumption),nameof(ConsumeOnce));
            int sites=0;
            foreach(var instruction in code)
            {
                if(instruction.Calls(nativeConsume))
                {
                    instruction.operand=guarded;
                    sites++;
                }
                yield return instruction;
            }
            // Exactly two Consume calls are expected, and any other count throws.
            if(sites!=2) throw new MissingMethodException("PoV 소비 호출 위치가 검토한 구조와 다릅니다.");
        }
        static void ConsumeOnce(Inventory inventory)
        {
            RuneUse use=current;
            // Native consumption is skipped only for a spent, non-chest use on the same inventory
            // while the crystal has a stack left. Once Spend took the last one, the native call runs
            // (it finds nothing left to take) so the host disarms the used-up crystal. Every other
            // call still consumes natively.
            if(use!=null && use.Spent && !use.FromRuneChest && use.Inventory==inventory && use.Source.m_stack>0) return;
            consume(inventory);
        }
    }
}
