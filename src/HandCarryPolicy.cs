/*
 * Uses raw item-type numbers to decide whether the item can be carried by hand. CanHold needs a
 * free left hand and a right hand holding nothing (a negative type), type 3, or type 19 with
 * buildHammer set. Incompatible flags the types that block carrying.
 */
namespace OctoPack_addon_Lantern
{
    internal static class HandCarryPolicy
    {
        // Values of Valheim's ItemType enum.
        internal static bool CanHold(int rightType,bool leftOccupied,bool buildHammer=false)
        {
            return !leftOccupied&&(rightType<0||rightType==3||rightType==19&&buildHammer);
        }
        internal static bool Incompatible(int type,bool buildHammer=false)
        {
            return type==5||type==4||type==14||(type==19&&!buildHammer)||type==20||type==22;
        }
    }
}
