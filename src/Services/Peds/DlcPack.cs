using System.Text;
using PedsBuilder.Services.Rpf;

namespace PedsBuilder.Services.Peds;

/// <summary>
/// Builds the custom_peds add-on pack: setup2.xml, content.xml and one peds.meta for all peds
/// at the top, and every ped's files inside a nested peds.rpf.
/// </summary>
public static class DlcPack
{
    private const string Device = "o_custom_peds";

    /// <summary>Where the pack goes under the game folder (mods, so the original files stay untouched).</summary>
    public static string PackPath(string gtaPath) =>
        Path.Combine(gtaPath, "mods", "update", "x64", "dlcpacks", DlcList.PackName, "dlc.rpf");

    /// <summary>
    /// The bytes of dlc.rpf. emptyMeta leaves peds.meta without a single ped, to tell a broken
    /// meta from broken files when the game won't start.
    /// </summary>
    public static byte[] Build(IEnumerable<PedUnit> units, bool emptyMeta = false)
    {
        var list = units.ToList();

        var peds = new RpfBuilder();
        foreach (var unit in list)
            foreach (var (name, bytes) in unit.Assets)
                AddAsset(peds.Root, unit, name, bytes);

        var dlc = new RpfBuilder();
        dlc.Root.Add("setup2.xml", Text(Setup2), compress: true);
        dlc.Root.Add("content.xml", Text(Content), compress: true);
        dlc.Root.Add("peds.meta", Text(Meta(emptyMeta ? [] : list)), compress: true);
        dlc.Root.AddArchive("peds.rpf", peds.Build());
        return dlc.Build();
    }

    /// <summary>Writes the pack into the game folder, creating the folders, and returns its path.</summary>
    public static string Install(string gtaPath, byte[] dlc)
    {
        string path = PackPath(gtaPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, dlc);
        return path;
    }

    /// <summary>
    /// Names the file for its ped's model, the rule App.WriteUnitZip uses, so both model-named
    /// unit zip entries and original sample paths land in the same place.
    /// </summary>
    private static void AddAsset(RpfFolder root, PedUnit unit, string name, byte[] bytes)
    {
        string model = unit.Ped.ModelName;
        var parts = name.Replace('\\', '/').Split('/');
        var folder = root;
        string leaf;
        // The game finds a streamed ped's components by their own names in the model's folder;
        // everything else it finds by the model's name at the root.
        if (unit.Ped.IsStreamed && parts.Length > 1)
        {
            folder = root.Folder(model);
            leaf = parts[^1];
        }
        else
        {
            bool parent = Path.GetFileNameWithoutExtension(parts[^1]).EndsWith("_p", StringComparison.OrdinalIgnoreCase);
            leaf = model + (parent ? "_p" : "") + Path.GetExtension(parts[^1]);
        }

        // A verbatim file is already the archive's stored block, and only its flags say how big it unpacks.
        if (unit.Verbatim?.Contains(name) == true)
        {
            var (system, graphics) = unit.Flags[name];
            folder.AddStored(leaf, bytes, system, graphics);
        }
        else if (Rsc7.IsResourceFile(bytes)) folder.AddResource(leaf, bytes);
        else folder.Add(leaf, bytes, compress: true);
    }

    private static byte[] Text(string s) => new UTF8Encoding(false).GetBytes(s);

    private const string Setup2 = $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <SSetupData>
          <deviceName>{Device}</deviceName>
          <datFile>content.xml</datFile>
          <timeStamp>01/01/2024 00:00:00</timeStamp>
          <nameHash>custom_peds</nameHash>
          <contentChangeSets />
          <contentChangeSetGroups>
            <Item>
              <NameHash>GROUP_STARTUP</NameHash>
              <ContentChangeSets>
                <Item>custom_peds_AUTOGEN</Item>
              </ContentChangeSets>
            </Item>
          </contentChangeSetGroups>
          <type>EXTRACONTENT_COMPAT_PACK</type>
          <order value="30" />
        </SSetupData>

        """;

    // The paths go through the pack's own device: a user:/ path would make the game look for the
    // meta in the player's Documents folder instead of inside this archive.
    private const string Content = $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <CDataFileMgr__ContentsOfDataFileXml>
          <dataFiles>
            <Item>
              <filename>{Device}:/peds.meta</filename>
              <fileType>PED_METADATA_FILE</fileType>
              <overlay value="false" />
              <disabled value="true" />
              <persistent value="false" />
            </Item>
            <Item>
              <filename>{Device}:/peds.rpf</filename>
              <fileType>RPF_FILE</fileType>
              <overlay value="false" />
              <disabled value="true" />
              <persistent value="true" />
            </Item>
          </dataFiles>
          <contentChangeSets>
            <Item>
              <changeSetName>custom_peds_AUTOGEN</changeSetName>
              <filesToEnable>
                <Item>{Device}:/peds.meta</Item>
                <Item>{Device}:/peds.rpf</Item>
              </filesToEnable>
            </Item>
          </contentChangeSets>
        </CDataFileMgr__ContentsOfDataFileXml>

        """;

    /// <summary>One Item per ped; nothing else in the file may be spelled &lt;Item&gt;, the diagnostics count them.</summary>
    private static string Meta(IEnumerable<PedUnit> units)
    {
        var sb = new StringBuilder();
        sb.Append("""
            <?xml version="1.0" encoding="UTF-8"?>
            <CPedModelInfo__InitDataList>
              <InitDatas>

            """);
        foreach (var u in units) sb.Append(Item(u.Ped));
        sb.Append("""
              </InitDatas>
              <txdRelationships />
              <multiTxdRelationships />
            </CPedModelInfo__InitDataList>

            """);
        return sb.ToString();
    }

    private static string Item(PedDefinition p)
    {
        bool female = p.Gender == PedGender.Female;
        string move = female ? "move_f@generic" : "move_m@generic", letter = female ? "F" : "M";
        string sex = female ? "female" : "male", Sex = female ? "Female" : "Male", civ = female ? "CIVFEMALE" : "CIVMALE";
        string streamed = p.IsStreamed ? "true" : "false";
        // " - 1.000000" is odd but is exactly what working packs carry, so it is kept as is.
        return $"""
                <Item>
                  <Name>{p.ModelName}</Name>
                  <PropsName>null</PropsName>
                  <ClipDictionaryName>{move}</ClipDictionaryName>
                  <ExpressionSetName>expr_set_ambient_{sex}</ExpressionSetName>
                  <Pedtype>{civ}</Pedtype>
                  <MovementClipSet>{move}</MovementClipSet>
                  <StrafeClipSet>move_ped_strafing</StrafeClipSet>
                  <MovementToStrafeClipSet>move_ped_to_strafe</MovementToStrafeClipSet>
                  <InjuredStrafeClipSet>move_strafe_injured</InjuredStrafeClipSet>
                  <FullBodyDamageClipSet>dam_ko</FullBodyDamageClipSet>
                  <AdditiveDamageClipSet>dam_ad</AdditiveDamageClipSet>
                  <DefaultGestureClipSet>ANIM_GROUP_GESTURE_{letter}_GENERIC</DefaultGestureClipSet>
                  <FacialClipsetGroupName>facial_clipset_group_gen_{sex}</FacialClipsetGroupName>
                  <DefaultVisemeClipSet>ANIM_GROUP_VISEMES_{letter}_LO</DefaultVisemeClipSet>
                  <PoseMatcherName>{Sex}</PoseMatcherName>
                  <PoseMatcherProneName>{Sex}_prone</PoseMatcherProneName>
                  <GetupSetHash>NMBS_SLOW_GETUPS</GetupSetHash>
                  <DecisionMakerName>DEFAULT</DecisionMakerName>
                  <MotionTaskDataSetName>STANDARD_PED</MotionTaskDataSetName>
                  <DefaultTaskDataSetName>STANDARD_PED</DefaultTaskDataSetName>
                  <PedCapsuleName>STANDARD_{sex.ToUpperInvariant()}</PedCapsuleName>
                  <IsStreamedGfx value="{streamed}" />
                  <RelationshipGroup>{civ}</RelationshipGroup>
                  <NavCapabilitiesName>STANDARD_PED</NavCapabilitiesName>
                  <PerceptionInfo>DEFAULT_PERCEPTION</PerceptionInfo>
                  <DefaultBrawlingStyle>BS_AI</DefaultBrawlingStyle>
                  <DefaultUnarmedWeapon>WEAPON_UNARMED</DefaultUnarmedWeapon>
                  <Personality>Streamed_{Sex}</Personality>
                  <CombatInfo>DEFAULT</CombatInfo>
                  <VfxInfoName>VFXPEDINFO_HUMAN_GENERIC</VfxInfoName>
                  <AmbientClipsForFlee>FLEE</AmbientClipsForFlee>
                  <KilledPerceptionRangeModifer value=" - 1.000000" />
                  <Age value="0" />
                  <AbilityType>SAT_NONE</AbilityType>
                  <ThermalBehaviour>TB_WARM</ThermalBehaviour>
                  <SuperlodType>SLOD_HUMAN</SuperlodType>
                  <ScenarioPopStreamingSlot>SCENARIO_POP_STREAMING_NORMAL</ScenarioPopStreamingSlot>
                  <DefaultSpawningPreference>DSP_NORMAL</DefaultSpawningPreference>
                  <DefaultRemoveRangeMultiplier value="1.000000" />
                  <AllowCloseSpawning value="false" />
                </Item>

            """;
    }
}
