/*
 * Picks the nearest of the entity's search targets as the hunter's target and records where and
 * until when it was seen, dropping it when that target is in space mode or teleporting.
 */
using System;
using Nuclex.UserInterface.Controls.Desktop;
using Poly2Tri;
using ProjectMercury;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
    public class HunterFunc
    {
        public static void HunterUpdate(Entity ent)
        {
            Character Char = ent.Character;

            Character Target = null;
            float TargetDistance = float.MaxValue;

            OFunc.InitSearchTargets(ent);

            foreach (SearchTarget tgt in ent.SearchTargets)
            {
                float distance = Vector2.Distance(tgt.Character.Position, Char.Position);

                // The strict comparison keeps the earlier target when distances are equal.
                if (distance < TargetDistance)
                {
                    Target = tgt.Character;
                    TargetDistance = distance;
                }
            }

            // Target stays null if the search list is empty; nothing further is recorded then.
            Char.FindCharacter = Target;
            if (Target == null)
                return;
            Char.FindCharacterLastPosition = Target.Position;
            Char.FindCharacterTime = Engine.instance.Time + Char.Class.AI_SearchTime;

            if (Target.CharPlayer.Spacemode || Target.Teleporting)
            {
                // The last position and search time set above remain even though the target is
                // cleared.
                Char.FindCharacter = null;
            }
        }
    }
}
