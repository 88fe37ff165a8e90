/*
 * Validates 64-bit Steam profile IDs and builds them from numeric account folder names.
 */
using System.Numerics;
namespace AllaRel;internal static class SteamAccountId{internal const ulong PublicIndividualDesktopBase=76561197960265728UL;
internal static bool TryParseProfileId(string? text,out ulong id){id=0;if(text is null||text.Length!=17||text.Any(c=>c<'0'||c>'9')||!ulong.TryParse(text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out ulong value))return false;
// The top byte, bits 52–55 and bits 32–51 must each equal 1, and the low 32 bits must be nonzero.
return value>>56==1&&(value>>52&15)==1&&(value>>32&0xFFFFF)==1&&(value&0xFFFFFFFF)!=0&&(id=value)==value;}
internal static bool TryFromAccountIdDirectory(string? name,out ulong id){id=0;if(string.IsNullOrEmpty(name)||name.Length>10||name[0]=='0'||name.Any(c=>c<'0'||c>'9')||!uint.TryParse(name,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out uint account)||account==0)return false;
// The base has those fields set and a low word of zero. For example, folder "1" becomes
// 76561197960265729, which passes the check above.
return TryParseProfileId((PublicIndividualDesktopBase+account).ToString(System.Globalization.CultureInfo.InvariantCulture),out id);}
}
