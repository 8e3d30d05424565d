/*
 * Holds fixed loudness data for music tracks: one reference level in dB and two lookup tables of
 * measured levels, one keyed by the game's track names and one by opaque hex keys. Nothing is
 * computed here; all three members are read-only data for other code to compare against.
 */
using System.Collections.Generic;

namespace BiomeMusic
{
    /// <summary>
    /// Static and internal, so the tables are built once, when the type is first used, and only
    /// this assembly can see them.
    /// </summary>
    internal static class TrackLevels
    {
        // Normalized level in dB. Measured on the vanilla set:
        // it spans -18.3 to -7.3, so one global offset could never center every track.
        internal const float BiomeMedian = -12.9f;

        /// <summary>
        /// Loudness in dB for each built-in track, keyed by its exact name with spaces, digits and
        /// parentheses, such as "Black Forest(day)". The default comparer is case-sensitive and
        /// ordinal, so a key that differs in case or spacing misses, and the indexer then throws
        /// KeyNotFoundException. Against BiomeMedian, Meadows(day) at -7.8 sits 5.1 dB above it and
        /// Swamps at -18.3 sits 5.4 dB below. Adding a key that already exists makes the
        /// initializer throw when the type is first loaded.
        /// </summary>
        internal static readonly Dictionary<string, float> Vanilla =
            new Dictionary<string, float>()
            {
                {"Ashlands", -12.6f}, {"Battle 1 - Eikthyr", -8.3f}, {"Battle 2 - Elder", -9f}, {"Black Forest(day)", -8.6f},
                {"Boss 3 Bonemass", -8.7f}, {"Boss 4 Mother", -8.9f}, {"Boss 5 Yagluth", -10.5f}, {"Boss 6 Queen", -7.4f},
                {"Boss 6 Queen Ambience", -14.1f}, {"Boss 7 Fader", -8.4f}, {"Boss 8 FrozenKing", -10.7f}, {"Dawn", -14.6f},
                {"Deep North", -17.2f}, {"Dusk", -12.5f}, {"Entering Valheim", -10.4f}, {"ForestCrypt", -10.5f},
                {"HomeBase", -14.2f}, {"Meadows(day)", -7.8f}, {"MenuMusic", -12.2f}, {"Mistlands", -15.6f},
                {"Mountains", -10.7f}, {"NewBiomeShort", -11.8f}, {"Plains", -13.2f}, {"Sailing Ashlands", -7.3f},
                {"Sailing4", -10f}, {"Swamps", -18.3f}
            };

        /// <summary>
        /// Measured levels for 38 more tracks, keyed by 64-character uppercase hex strings rather
        /// than names, so a lookup must give the key in exactly this form. These values span -14.3
        /// to -10.7 dB, a much narrower range than the Vanilla table; -12.9 sits inside it and
        /// matches BiomeMedian. Readonly stops the field from being reassigned, but entries can
        /// still be added or changed, and a duplicate key throws when the type is first loaded.
        /// </summary>
        internal static readonly Dictionary<string, float> Custom =
            new Dictionary<string, float>()
            {
                {"9773D75F906CE87ABC80378A0E2BFDF4B3C29EF00071BE337602E58F9BDB7E1D", -13.3f},
                {"2ABAD38E02140718F01A259ED701A18F60F63D4697E2667C8EDDFB0930C4A518", -11.6f},
                {"0F300FBE4F76EBB6A54FD9F592EC2EA6C0D4AE2E60CBB38BC6FBE20ACB6A876B", -10.9f},
                {"70C8D768EEA5D8E38AEEC2C8BBAF470630976EBB5395484266ABF295FC895A4E", -12.2f},
                {"9303B6E19B482E4E6D4E126EFB674A7995079897FF44FF8DBD96BA7381EBFB58", -13.2f},
                {"18B31ABE93B3112B8CD4BC4A87DA05ABA23F67DA99FC29F74215801ED368D665", -12.1f},
                {"24921C95C0521FD83446D4AD75E47FDBC9DF47980A6852C2DE72F82DE7E59153", -12.1f},
                {"C3E7B2C12D045C7220EA768454DE82E98D1D510A688D8D02E979403246575668", -12f},
                {"03DCEDFADB9D998BAA22AA482BADC24E71040C29AB07EFE6D142AC0B03CDCD8B", -12.1f},
                {"3EBB08303B087ECD8CB1990EF5E09F4BF56B6B08860FC7CB2415960C2F9AABBD", -12.9f},
                {"FB7C41004AF86C36186EFDEC3CE2639C91E9F37F50FA92EB5F145D2F835E5C4F", -13.2f},
                {"8C9A91DF47AEC74BCFEFA848816E7520B4BF9A2CF53D83665933A9C2DB3B3967", -13.4f},
                {"EECC9021EEE8E4F431A3B66D4C16765E77B02D654ED25CD2FEB1C274CCBE6874", -14.3f},
                {"4EBBF84DA0021B0C44F443721BCC914F32F2C0BF027C94644CBF6F13E87C7B98", -12.5f},
                {"5DB1F8086526B306E6E1FB84CAB2B46AF4230DF6685A059F6F2C96D562EEDB4F", -12.9f},
                {"316E6BE5C78F2A7794D9B23A87E3B82791B712B80F459F1CCFF876ABAAED41F7", -10.9f},
                {"52A2194F45FF1C90DA51761A0F5E4C65DEBCC8FBC370F6936BF7969A9995C1EE", -10.7f},
                {"295E3B4AA6EFDCF3AAF82A304F809EE0092131CE34C94A70AEFD61BAC7A1F8F2", -12.2f},
                {"E31317BBB69858174AF8DA39A8FDA5F1D85486C696F283287D428CB2617DC6DF", -12.3f},
                {"82BEDD8D7186DF6833EAC207B81C452C89D8C3F36BB3FFDE9582288AF7FCD2FA", -12.7f},
                {"9EE85A3614B4D63C6B40D03261E958BBAD25164E81A7466E453B067EA71CB3D1", -12.1f},
                {"6150227668511AC829809ABD68682689079036CBD429D1F3EA64F1AD0385F895", -13f},
                {"66A713E3B3BA46C74D520B26353E93EBD0E8348E09CFA4278DD2904787AEE2D8", -13.3f},
                {"9373079F37A70AD82167C950A3ADE24F82B0941FED94561005ACEB58BF62B0B9", -12.7f},
                {"D2A5E35598D7DB4CA127221D305237AE1CEC4EC018699F5077FC6D7C613BCA8F", -13.8f},
                {"AAD7F6D71BDE49E2930298021C51E5F4271EDB2FB1FA9C0E1267016440BAD5CE", -14.1f},
                {"2534AA3A7612018A1CF6E42EE463638CF4B5D83438E16875C321C6E67BAE4385", -14.1f},
                {"0106C29CB83483D66A7CE251BC3C4F99894EF90FC260E22BF3F782D7499E1F21", -13.5f},
                {"6149ED4C8A71686A0E370E1869A472FA111890753E9B5F637F77F2061AFEFCD5", -14.1f},
                {"36777299189C754E2468BAE31B1C1D5EC33CE98D8BF49FE436A94C92713F777F", -13.9f},
                {"8275667CFF627A6C6F15E6ABE794AFF0D1231F778B901CA80556A542B0DA2A9C", -14.1f},
                {"69587E3ECD2ACB4FEC79F3AB424CBE6822D74905403120E8BE6F3CACEE42E7C9", -13.9f},
                {"4227083673C8208B00F87B9D6B00F9424AD4B86311029601B0C6620379653B49", -14f},
                {"BA82484DA371AEE7D7F58E399E55000F09F678606C866C2FAABF5E650699B7F7", -14.2f},
                {"9D610497FADB3B25D7422454E48A8000575733F8E23D4AC7ED2F9EC9BE496A1B", -13.9f},
                {"803291A92ED2A4BF77B8EF2FD6EA2E63955FA8C8B71F31110903A726FC390EC1", -13.9f},
                {"10F983D09DA4FD7FE5D42965F16955B7DBDA14200E31B4DCEEFF314B83FE2908", -14.1f},
                {"1A9B08E23DFFC3C855BC770FB660EDB82D6454681B5FA624E8BD42AC98B8137E", -13.9f}
            };
    }
}
