/*
 * Checks that PrefabSyncGuidDatabase gives re-created objects the Guids recorded for earlier
 * matching objects under one prefab Guid. Records are keyed by name, written by Save to a .meta
 * file under ARTIFACTS_METADATA, and read back by a fresh database. Matching also needs the same
 * place in the hierarchy and the same component types. Save drops object records unused since the
 * last save. Assets outside metadata are kept under Guid.Empty and matched by type and directory.
 * Each test runs inside a TempProject so saved files stay in a scratch root.
 */
using System;
using System.IO;
using System.Linq;
using LightningEngine;
using Xunit;

namespace LightningEngine.Tests
{
    /// <summary>
    /// Job 13: re-imported objects get their recorded Guids back; then the matching rules.
    /// </summary>
    public class SyncGuidTests
    {
        /// <summary>
        /// Fixed prefab Guid whose text begins "3f", the folder the saved .meta file is expected
        /// in.
        /// </summary>
        static readonly Guid PREFAB = new Guid("3f2a1c00-0000-0000-0000-000000000001");

        /// <summary>
        /// A body with an arm under it; the arm has a mesh filter.
        /// </summary>
        static LFGameObject[] NewBody()
        {
            var body = Scene.NewObject("Body", null, 0, 0, 0);
            var arm = Scene.NewObject("Arm", body, 1, 0, 0);
            arm.AddComponent<LFMeshFilter>();
            return new[] { body, arm };
        }

        /// <summary>
        /// Records or matches each object under PREFAB with names as keys; a match replaces the
        /// object's Guids with the recorded ones.
        /// </summary>
        static void Generate(PrefabSyncGuidDatabase database, params LFObject[] objects)
        {
            foreach (var lfObject in objects)
            {
                database.GeneratePrefabSyncGuid(PREFAB, lfObject, PrefabSyncGuid.KeyType.Name);
            }
        }

        [Fact]
        public void ReimportedObjects_GetTheirRecordedGuidsBack_AfterSave()
        {
            using (var project = new TempProject())
            {
                var first = NewBody();
                var database = new PrefabSyncGuidDatabase();
                // Nothing is recorded yet, so the first body keeps its Guids and they become the
                // records.
                Generate(database, first);
                database.Save();
                Assert.True(File.Exists(Path.Combine(project.Root, LightningPath.ARTIFACTS_METADATA, "3f", PREFAB + ".meta")));

                // A new body starts with fresh Guids; generating with a new database, which reads
                // the saved file, must restore the first body's Guids.
                var second = NewBody();
                Generate(new PrefabSyncGuidDatabase(), second);

                Assert.Equal(first.Select(o => o.Guid), second.Select(o => o.Guid));
                // Component Guids are restored too, the arm's transform and mesh filter.
                Assert.Equal(first[1].Components.Select(c => c.Guid), second[1].Components.Select(c => c.Guid));
                Assert.Equal(first[0].Transform.Guid, second[0].Transform.Guid);
            }
        }

        /// <summary>
        /// Object records that no object used since the last save are dropped by the next save.
        /// </summary>
        [Fact]
        public void Save_DropsObjectRecordsUnusedSinceTheLastSave()
        {
            using (var project = new TempProject())
            {
                var first = NewBody();
                var database = new PrefabSyncGuidDatabase();
                Generate(database, first);
                database.Save();
                database = new PrefabSyncGuidDatabase();
                // Only a body is used after the first save, so the second save keeps the Body
                // record and drops the Arm record.
                Generate(database, NewBody()[0]);
                database.Save();

                var third = NewBody();
                // With no Arm record left, the third arm must keep the Guid it was created with.
                Guid armGuid = third[1].Guid;
                Generate(new PrefabSyncGuidDatabase(), third);

                Assert.Equal(first[0].Guid, third[0].Guid);
                Assert.Equal(armGuid, third[1].Guid);
            }
        }

        /// <summary>
        /// A name alone does not match: the place in the hierarchy and the component types must
        /// agree too.
        /// </summary>
        [Fact]
        public void GameObjects_MatchByNameHierarchyAndComponentTypes()
        {
            using (var project = new TempProject())
            {
                var database = new PrefabSyncGuidDatabase();
                var first = NewBody();
                Generate(database, first);
                // Generating the same objects again must add no records; the Arm name ends up with
                // exactly three: the first arm, rootArm and bareArm.
                Generate(database, first);

                // Same name and mesh filter as the recorded arm, but at the root instead of under
                // Body.
                var rootArm = Scene.NewObject("Arm", null, 0, 0, 0);
                rootArm.AddComponent<LFMeshFilter>();
                var body = Scene.NewObject("Body", null, 0, 0, 0);
                // Under Body like the recorded arm, but without the mesh filter.
                var bareArm = Scene.NewObject("Arm", body, 0, 0, 0);
                Guid rootArmGuid = rootArm.Guid;
                Guid bareArmGuid = bareArm.Guid;
                Generate(database, rootArm, bareArm);

                Assert.Equal(rootArmGuid, rootArm.Guid);
                Assert.Equal(bareArmGuid, bareArm.Guid);
                Assert.Equal(3, database.Load(PREFAB).NameToSyncGuids["Arm"].Count);

                first[1].Name = "ArmL";
                // After the rename, the update moves the record from the "Arm" key to "ArmL"; Find
                // by Guid must return that same record.
                database.UpdatePrefabSyncGuid(PREFAB, first[1]);
                var records = database.Load(PREFAB);
                Assert.Same(Assert.Single(records.NameToSyncGuids["ArmL"]), records.Find(first[1].Guid));
                Assert.Equal(2, records.NameToSyncGuids["Arm"].Count);
                // The bare arm's record moves the same way, leaving one record under "Arm".
                bareArm.Name = "ArmR";
                database.UpdatePrefabSyncGuid(PREFAB, bareArm);
                Assert.Same(Assert.Single(records.NameToSyncGuids["ArmR"]), records.Find(bareArm.Guid));
                Assert.Single(records.NameToSyncGuids["Arm"]);
            }
        }

        /// <summary>
        /// Assets that are not metadata share the records under Guid.Empty and match by type and
        /// directory.
        /// </summary>
        [Fact]
        public void Assets_MatchByTypeAndDirectory_AndCanBeRemoved()
        {
            using (var project = new TempProject())
            {
                var database = new PrefabSyncGuidDatabase();
                var wood = new LFMaterial(LightningPath.ASSET, "Wood");
                Generate(database, wood);
                // Same type, directory and name as Wood, so it takes Wood's Guid.
                var again = new LFMaterial(LightningPath.ASSET, "Wood");
                // Different directory, so no match and its own Guid is kept.
                var elsewhere = new LFMaterial("Other", "Wood");
                // Same directory and name but a texture, so the type differs and no match is made.
                var texture = new LFTexture(LightningPath.ASSET, "Wood");
                Guid elsewhereGuid = elsewhere.Guid;
                Guid textureGuid = texture.Guid;
                Generate(database, again, elsewhere, texture);

                Assert.Equal(wood.Guid, again.Guid);
                Assert.Equal(elsewhereGuid, elsewhere.Guid);
                Assert.Equal(textureGuid, texture.Guid);
                // Non-metadata assets are not filed under the prefab's Guid; they share the
                // records under Guid.Empty.
                Assert.Null(database.Load(PREFAB));
                var shared = database.Load(Guid.Empty);
                Assert.NotNull(shared.Find(wood.Guid));

                // Removes only Wood's record from the shared set; the texture's stays.
                database.RemovePrefabElementGuid(wood);
                Assert.Null(shared.Find(wood.Guid));
                Assert.NotNull(shared.Find(texture.Guid));
            }
        }
    }
}
