/*
 * Runs xUnit facts over the scene data model: building objects the way a host does through the
 * Scene helpers, then checking cloning, transforms, components, materials, lights, trees, curves,
 * scene settings and value copying. Reload passes an object through LFConvertUtil serialization
 * and back, so a fact can compare what was saved with what loads. The facts expect links between
 * loaded objects to be filled in once each object is handed to an LFConstructor, and several facts
 * feed the constructor in a chosen order to test that. Facts that write files run inside
 * TempProject, which points the static LightningPath.PROJECT at a fresh temporary folder and
 * deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LightningEngine;
using Xunit;

namespace LightningEngine.Tests
{
    /// <summary>
    /// Jobs 6 to 12, 14 and 15: the scene data model, used as a host uses it.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// Gives a new object of the same type read back from the bytes of lfObject, after its
        /// post-load step. Links to other objects are not yet resolved; the facts below show them
        /// as null until an LFConstructor sees both ends.
        /// </summary>
        static T Reload<T>(T lfObject) where T : LFObject
        {
            var loaded = (T)LFConvertUtil.Deserialize(LFConvertUtil.Serialize(lfObject));
            loaded.DeserializePostProcess(true);
            return loaded;
        }

        #region Job 6: clone
        /// <summary>
        /// Clones a two-level hierarchy whose root holds an LOD group pointing at the child's
        /// renderer, plus components whose fields are lists, to check that clone references and
        /// lists are remapped rather than shared.
        /// </summary>
        [Fact]
        public void Instantiate_ClonesHierarchiesAndRewiresLodGroups()
        {
            var root = Scene.NewObject("Root", null, 1, 0, 0);
            var child = Scene.NewObject("Child", root, 0, 2, 0);
            var renderer = child.AddComponent<LFMeshRenderer>();
            var lod = new LFLOD();
            lod.SetLFMeshRenderer(new[] { renderer });
            root.AddComponent<LFLODGroup>().SetLODs(new[] { lod });
            root.AddComponent<LFDMXLightController>();
            var grid = root.AddComponent<LFGridLayout>();
            grid.mLayoutProperty.mCorners.Add(new LFVector3(1, 0, 0));
            grid.mLayoutProperty.mMarginType = LFGridLayout.LayoutProperty.MarginType.Distance;
            var replacer = root.AddComponent<LFReplacer>();
            replacer.AssetPaths.Add("Assets/Chair.prefab");

            // Instantiate with no argument on a game object yields a fresh hierarchy: a new Guid,
            // with ReferenceGuid pointing back at the source.
            var clone = (LFGameObject)root.Instantiate();

            Assert.NotEqual(root.Guid, clone.Guid);
            Assert.Equal(root.Guid, clone.ReferenceGuid);
            Assert.Equal(root.Components.Select(c => c.GetType()), clone.Components.Select(c => c.GetType()));
            Assert.All(clone.Components, c => Assert.Same(clone, c.GameObject));
            var cloneChild = Assert.Single(clone.Transform.Children).GameObject;
            Assert.NotSame(child, cloneChild);
            Assert.Equal("Child", cloneChild.Name);
            // Worked value: root local (1, 0, 0) plus child local (0, 2, 0) gives the cloned child
            // a world position of (1, 2, 0), so the clone's parent link is live.
            Scene.Near(1, 2, 0, cloneChild.Transform.Position);
            // The clone's LOD entry must name the cloned child's renderer, while the next assert
            // checks that the source LOD still names the source renderer.
            Assert.Same(cloneChild.GetComponent<LFMeshRenderer>(), clone.GetComponent<LFLODGroup>().mLFLODs[0].lfMeshRenderers[0]);
            Assert.Same(renderer, lod.lfMeshRenderers[0]);
            var cloneGrid = clone.GetComponent<LFGridLayout>();
            // The grid corners and the replacer paths must be new lists with equal contents, so
            // editing a clone cannot change the source.
            Assert.NotSame(grid.mLayoutProperty.mCorners, cloneGrid.mLayoutProperty.mCorners);
            Assert.Equal(1, Assert.Single(cloneGrid.mLayoutProperty.mCorners).x);
            Assert.Equal(LFGridLayout.LayoutProperty.MarginType.Distance, cloneGrid.mLayoutProperty.mMarginType);
            Assert.NotSame(replacer.AssetPaths, clone.GetComponent<LFReplacer>().AssetPaths);
            Assert.Equal(replacer.AssetPaths, clone.GetComponent<LFReplacer>().AssetPaths);
        }

        /// <summary>
        /// Assets differ from game objects: a plain Instantiate returns the same asset, and only
        /// Instantiate(false) makes a copy.
        /// </summary>
        [Fact]
        public void Instantiate_SharesAssetsUnlessAskedToCopyThem()
        {
            var texture = new LFTexture() { Name = "Grain", m_ImagePath = "grain.png" };
            var material = new LFMaterial() { Name = "Wood" };
            material.SetColor(new LFColor(1, 0, 0, 0.5f));
            material.SetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex, texture);
            var light = new LFLight() { Name = "Lamp", LuminaireXmlPath = "lamp.xml" };
            var pov = new LFPOV() { Name = "View", Position = new LFVector3(1, 2, 3), OrthoSize = 4 };
            var mesh = new LFMesh() { Name = "Box" };

            Assert.Same(material, material.Instantiate());
            var materialCopy = (LFMaterial)material.Instantiate(false);
            Assert.NotEqual(material.Guid, materialCopy.Guid);
            Assert.Equal(material.Guid, materialCopy.ReferenceGuid);
            // A copy of a copy still carries the first material's Guid as its ReferenceGuid, not
            // the Guid of the copy in between.
            Assert.Equal(material.Guid, materialCopy.Instantiate(false).ReferenceGuid);
            // Alpha 0.5 in the copied colour comes with Transparent mode, and the texture is
            // shared rather than copied.
            Assert.Equal(0.5f, materialCopy.m_Color.a);
            Assert.Equal(LFMaterial.RenderingMode.Transparent, materialCopy.Mode);
            Assert.Same(texture, materialCopy.GetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex));
            Assert.Equal("grain.png", ((LFTexture)texture.Instantiate(false)).m_ImagePath);
            Assert.Equal("lamp.xml", ((LFLight)light.Instantiate(false)).LuminaireXmlPath);
            Assert.Equal("Box", Assert.IsType<LFMesh>(mesh.Instantiate(false)).Name);
            var povCopy = (LFPOV)pov.Instantiate(false);
            Scene.Near(1, 2, 3, povCopy.Position);
            Assert.Equal(4, povCopy.OrthoSize);
        }
        #endregion

        #region Job 7: transforms
        /// <summary>
        /// Parent at (1, 0, 0), turned 90° about up and scaled 2; the child sits one unit along the
        /// parent's local x. The expected numbers below are traced from these values.
        /// </summary>
        [Fact]
        public void Transform_KeepsLocalAndWorldInStepThroughTheParentChain()
        {
            var parent = Scene.NewObject("Parent", null, 1, 0, 0).Transform;
            parent.LocalRotation = LFQuaternion.AngleAxis(90, LFVector3.up);
            parent.LocalScale = new LFVector3(2, 2, 2);
            var child = Scene.NewObject("Child", parent.GameObject, 1, 0, 0).Transform;
            // Right after attaching, the child keeps world scale 1 and world right (1, 0, 0), so
            // its local rotation and scale are reset next in order to inherit the parent's.
            Scene.Near(1, 1, 1, child.LossyScale);
            Scene.Near(1, 0, 0, child.Right);
            child.LocalRotation = LFQuaternion.identity;
            child.LocalScale = LFVector3.one;

            // Worked value: local (1, 0, 0) scaled by 2 gives (2, 0, 0), the turn maps it to (0,
            // 0, -2), and adding the parent's (1, 0, 0) gives (1, 0, -2).
            Scene.Near(1, 0, -2, child.Position);
            Scene.Near(2, 2, 2, child.LossyScale);
            Scene.Near(0, 0, -1, child.Right);
            var local = child.LocalToWorldMatrix();
            var world = child.WorldToLocalMatrix();
            // Mapping a point to world and back must return it, so the two matrices must be
            // inverses.
            Scene.Near(3, 4, 5, world.MultiplyPoint(local.MultiplyPoint(new LFVector3(3, 4, 5))));

            // Setting world (1, 0, 2) gives local (-1, 0, 0): doubled to (-2, 0, 0), turned to (0,
            // 0, 2), plus (1, 0, 0).
            child.Position = new LFVector3(1, 0, 2);
            Scene.Near(-1, 0, 0, child.LocalPosition);
            // Moving the parent to (0, 1, 0) carries the child along to (0, 1, 0) + (0, 0, 2).
            parent.LocalPosition = new LFVector3(0, 1, 0);
            Scene.Near(0, 1, 2, child.Position);

            var other = Scene.NewObject("Other", null, 5, 0, 0).Transform;
            // Re-parenting must keep the world pose, so the local values absorb the difference.
            // Position (0, 1, 2) under Other at (5, 0, 0) becomes local (-5, 1, 2), and the old
            // world scale of 2 becomes the local scale.
            other.AddChild(child);
            Assert.Same(other, child.Parent);
            Assert.Empty(parent.Children);
            Scene.Near(0, 1, 2, child.Position);
            Scene.Near(-5, 1, 2, child.LocalPosition);
            Scene.Near(0, 0, -1, child.Right);
            Scene.Near(2, 2, 2, child.LocalScale);
            other.RemoveChild(child);
            Assert.Null(child.Parent);
            // With no parent left, local position equals world position.
            Scene.Near(0, 1, 2, child.LocalPosition);

            var point = Scene.NewObject("Point", null, 1, 0, 0).Transform;
            // Rotating (1, 0, 0) by 90° about up around the origin moves it to (0, 0, -1) and
            // turns its right axis the same way.
            point.RotateAround(LFVector3.zero, LFVector3.up, 90);
            Scene.Near(0, 0, -1, point.Position);
            Scene.Near(0, 0, -1, point.Right);
            var carried = Scene.NewObject("Carried", point.GameObject, 1, 0, 0).Transform;
            point.RotateAround(LFVector3.zero, LFVector3.forward, 90);
            // The pivot (0, 0, -1) lies on the forward axis, so the second turn leaves it in
            // place, and the child one unit along its right axis stays at (0, 0, -2).
            Scene.Near(0, 0, -2, carried.Position);
        }

        [Fact]
        public void Transform_KeepsChildOrderAndRootOrder()
        {
            var parent = Scene.NewObject("Parent", null, 0, 0, 0).Transform;
            var a = Scene.NewObject("A", parent.GameObject, 0, 0, 0).Transform;
            var b = Scene.NewObject("B", parent.GameObject, 0, 0, 0).Transform;
            var c = Scene.NewObject("C", null, 0, 0, 0).Transform;

            // Inserting C at index 1 shifts B to 2. RootOrder, ChildGuids and C's ParentId must
            // all follow the new order.
            parent.AddChild(c, 1);
            Assert.Equal(new[] { a, c, b }, parent.Children);
            Assert.Equal(new[] { 0, 1, 2 }, parent.Children.Select(t => t.RootOrder));
            Assert.Equal(new[] { a.Guid, c.Guid, b.Guid }, parent.ChildGuids);
            Assert.Equal(parent.Guid, c.ParentId);

            // Removing A renumbers the rest from 0 and clears A's ParentId to Guid.Empty.
            parent.RemoveChild(a);
            Assert.Equal(new[] { c, b }, parent.Children);
            Assert.Equal(new[] { 0, 1 }, parent.Children.Select(t => t.RootOrder));
            Assert.Equal(Guid.Empty, a.ParentId);

            // Slots whose child has not been resolved after loading are null.
            var loaded = Reload(parent);
            // The loaded parent has two unresolved slots, so removing index 0 leaves one null
            // slot.
            loaded.RemoveChildAt(0);
            Assert.Equal(new LFTransform[] { null }, loaded.Children);
            // RemoveChildren runs on a separate background thread and must end within TIMEOUT_MS,
            // so a hang fails the test instead of blocking the run.
            var removal = new System.Threading.Thread(loaded.RemoveChildren) { IsBackground = true };
            removal.Start();
            Assert.True(removal.Join(HostThread.TIMEOUT_MS));
            Assert.Empty(loaded.Children);
            Assert.Empty(loaded.ChildGuids);
        }
        #endregion

        #region Job 8: game objects
        /// <summary>
        /// Three levels: mesh filters on Child and Grand, and an LOD group on Root, used to check
        /// lookups up and down the tree.
        /// </summary>
        [Fact]
        public void GameObject_AddsFindsAndRemovesComponents()
        {
            var root = Scene.NewObject("Root", null, 0, 0, 0);
            var child = Scene.NewObject("Child", root, 0, 0, 0);
            var grand = Scene.NewObject("Grand", child, 0, 0, 0);
            var filter = grand.AddComponent<LFMeshFilter>();
            var childFilter = child.AddComponent<LFMeshFilter>();
            var lodGroup = root.AddComponent<LFLODGroup>();

            // A second AddComponent of a type already present returns the existing component, and
            // ComponentIds gains no second entry.
            Assert.Same(filter, grand.AddComponent<LFMeshFilter>());
            Assert.Same(filter, grand.GetComponent(typeof(LFMeshFilter)));
            Assert.Same(grand, filter.GameObject);
            // ComponentIds keeps insertion order, with the transform added by NewObject coming
            // first.
            Assert.Equal(new[] { grand.Transform.Guid, filter.Guid }, grand.ComponentIds);
            Assert.Same(lodGroup, grand.FindComponentInParent<LFLODGroup>());
            Assert.Same(childFilter, root.FindComponentInChildren<LFMeshFilter>());
            // Nearer descendants come first: Child's filter before Grand's.
            Assert.Equal(new[] { childFilter, filter }, root.FindComponentsInChildren<LFMeshFilter>());
            Assert.Equal(3, root.FindItems<LFGameObject>().Count);
            // Worked count: three transforms, two mesh filters and one LOD group give 6. Without
            // the true flag no components are returned.
            Assert.Equal(6, root.FindItems<LFComponent>(true).Count);
            Assert.Empty(root.FindItems<LFComponent>());

            grand.RemoveComponent(filter);
            Assert.Null(grand.GetComponent<LFMeshFilter>());
            Assert.Equal(new[] { grand.Transform.Guid }, grand.ComponentIds);
        }

        /// <summary>
        /// Components arriving before or after their game object land in the slot of their Guid.
        /// </summary>
        [Fact]
        public void GameObject_PutsLoadedComponentsBackInTheirSlots()
        {
            // The flat list is the game object followed by its transform, filter and renderer:
            // four loaded items.
            var lamp = Scene.NewObject("Lamp", null, 0, 0, 0);
            lamp.AddComponent<LFMeshFilter>();
            lamp.AddComponent<LFMeshRenderer>();
            var loaded = Scene.WithComponents(lamp).Select(Reload).ToList();
            var constructor = new LFConstructor();

            // The renderer arrives first, before its game object, and the others follow; the
            // asserts expect every component to end up in its own slot anyway.
            foreach (int i in new[] { 3, 0, 1, 2 })
            {
                constructor.ManageImportItem(loaded[i]);
            }

            var loadedLamp = (LFGameObject)loaded[0];
            Assert.Equal(loaded.Skip(1), loadedLamp.Components);
            Assert.Same(loaded[1], loadedLamp.Transform);
            Assert.All(loadedLamp.Components, c => Assert.Same(loadedLamp, c.GameObject));
        }
        #endregion

        #region LFConstructor rules
        /// <summary>
        /// A transform whose parent was not imported becomes a root keeping its pose, and a second
        /// root makes a wrapper root named and identified after the prefab.
        /// </summary>
        [Fact]
        public void Constructor_MakesRootsOfUnparentedTransforms_AndWrapsSeveralRoots()
        {
            // Floor is left out of the import, so Lamp arrives with a parent Guid that never
            // resolves.
            var prefab = new LFPrefab() { Name = "Room" };
            var floor = Scene.NewObject("Floor", null, 0, 1, 0);
            var lamp = Scene.NewObject("Lamp", floor, 0, 2, 0);
            var wall = Scene.NewObject("Wall", null, 5, 0, 0);
            var constructor = new LFConstructor();
            constructor.SetLFAsset(prefab);

            // Four items are imported: Lamp, its transform, Wall and its transform.
            foreach (var lfObject in Scene.WithComponents(lamp, wall))
            {
                constructor.ManageImportItem(Reload(lfObject));
            }
            // Before Finish only Wall counts as a root; Lamp becomes one during Finish, which then
            // also builds the wrapper.
            Assert.Equal("Wall", Assert.Single(prefab.RootObjects).Name);
            constructor.Finish();

            var root = Assert.Single(prefab.RootObjects);
            // The wrapper's Guid is the prefab's Guid with its last byte raised by one: a last
            // byte of 0x10 gives 0x11, and 0xFF wraps to 0x00 because the byte increment is
            // unchecked.
            byte[] wrapperGuid = prefab.Guid.ToByteArray();
            wrapperGuid[15]++;
            Assert.Equal(new Guid(wrapperGuid), root.Guid);
            Assert.Equal("Room", root.Name);
            Assert.Equal(new[] { "Wall", "Lamp" }, root.Transform.Children.Select(t => t.GameObject.Name));
            // Lamp keeps its saved local (0, 2, 0), not the (0, 3, 0) it had under Floor at (0, 1,
            // 0).
            Scene.Near(0, 2, 0, root.Transform.GetChild(1).Position);
            Scene.Near(5, 0, 0, root.Transform.GetChild(0).Position);
            // Two items without the flag, four with it, which matches the four imported items.
            Assert.Equal(2, constructor.GetImportedItems().Count);
            Assert.Equal(4, constructor.GetImportedItems(true).Count);
        }
        #endregion

        #region Job 9: materials and textures
        /// <summary>
        /// Checks texture slots and how SetColor's alpha picks the rendering mode until a mode is
        /// set explicitly.
        /// </summary>
        [Fact]
        public void Material_SetsTexturesAndSwitchesModeByAlpha()
        {
            var material = new LFMaterial();
            var texture = new LFTexture() { Name = "Grain" };

            material.SetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex, texture);
            // Setting a texture marks the material dirty and adds one TexEnviroment entry holding
            // the texture's Guid.
            Assert.True(material.Dirty);
            Assert.Same(texture, material.GetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex));
            Assert.Equal(texture.Guid, Assert.Single(material.TexEnviroment).m_TexId);
            // Setting null for a slot removes its entry rather than leaving an empty one.
            material.SetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex, null);
            Assert.Null(material.GetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex));
            Assert.Empty(material.TexEnviroment);

            material.SetColor(new LFColor(1, 1, 1, 0.5f));
            Assert.Equal(LFMaterial.RenderingMode.Transparent, material.Mode);
            material.SetColor(LFColor.white);
            Assert.Equal(LFMaterial.RenderingMode.Opaque, material.Mode);
            // After Cutout is chosen explicitly, a translucent colour no longer switches the mode
            // to Transparent.
            material.SetRenderingMode(LFMaterial.RenderingMode.Cutout);
            material.SetColor(new LFColor(1, 1, 1, 0.5f));
            Assert.Equal(LFMaterial.RenderingMode.Cutout, material.Mode);
        }

        [Fact]
        public void Material_ResolvesItsTexturesAfterLoading()
        {
            var material = new LFMaterial() { Name = "Wood" };
            var texture = new LFTexture() { Name = "Grain" };
            material.SetTexture(LFMaterial.LFTexEnviroment.TextureType._BumpMap, texture);
            var loadedMaterial = Reload(material);
            var loadedTexture = Reload(texture);
            var constructor = new LFConstructor();

            constructor.ManageImportItem(loadedMaterial);
            // The texture has not been imported yet, so the slot is still empty; the next import
            // must fill it.
            Assert.Null(loadedMaterial.GetTexture(LFMaterial.LFTexEnviroment.TextureType._BumpMap));
            constructor.ManageImportItem(loadedTexture);

            Assert.Same(loadedTexture, loadedMaterial.GetTexture(LFMaterial.LFTexEnviroment.TextureType._BumpMap));
        }

        /// <summary>
        /// Without force a material file that exists is not written again; a texture is, when it
        /// makes mipmaps.
        /// </summary>
        [Fact]
        public void MaterialAndTexture_FollowTheirWriteRules()
        {
            // The temporary project lets Write and GetAbsolutePath resolve under a folder that the
            // fact can delete.
            using (var project = new TempProject())
            {
                var material = new LFMaterial(LightningPath.ASSET, "Wood");
                material.Write();
                material.m_Metalic = 0.5f;
                // This second Write without force leaves the existing file alone, so the file
                // still holds metalic 0.
                material.Write();
                Assert.Equal(0.0f, ((LFMaterial)LFConvertUtil.Deserialize(File.ReadAllBytes(material.GetAbsolutePath()))).m_Metalic);
                material.Write(true);
                Assert.Equal(0.5f, ((LFMaterial)LFConvertUtil.Deserialize(File.ReadAllBytes(material.GetAbsolutePath()))).m_Metalic);

                var texture = new LFTexture(LightningPath.ASSET, "Grain");
                texture.Write();
                texture.m_Width = 64;
                // A texture is not rewritten for a width change alone; once m_CreateMipmap is set,
                // the next Write stores width 64.
                texture.Write();
                Assert.Equal(0, ((LFTexture)LFConvertUtil.Deserialize(File.ReadAllBytes(texture.GetAbsolutePath()))).m_Width);
                texture.m_CreateMipmap = true;
                texture.Write();
                Assert.Equal(64, ((LFTexture)LFConvertUtil.Deserialize(File.ReadAllBytes(texture.GetAbsolutePath()))).m_Width);
            }
        }
        #endregion

        #region Job 10: lights
        [Fact]
        public void Light_CopiesItsFilesIntoTheLibraryOnLoad()
        {
            using (var project = new TempProject())
            {
                // The source files live outside the project, so after they are deleted only the
                // copies in the library remain.
                string source = Directory.CreateTempSubdirectory("LightningEngineSource").FullName;
                string xml = Path.Combine(source, "Lamp-L1.xml");
                string ies = Path.Combine(source, "lamp.ies");
                File.WriteAllText(xml, "<luminaire/>");
                File.WriteAllText(ies, "IESNA");
                var light = new LFLight("Assets/Lights", "Desk:Lamp") { Name = "Lamp", LuminaireXmlPath = xml, IesSrcPath = ies };
                // The colon in the given name does not appear in FileName.
                Assert.Equal("DeskLamp.light", light.FileName);
                // This reload happens before the parameters are assigned back and is expected to
                // report a load failure; the later reload is expected not to.
                Assert.True(Reload(light).LoadFailure);
                var lightParams = light.LightParams;
                lightParams.SetFluxFactor(0.8f);
                lightParams.SetLightCount(2);
                lightParams.SetLockOverwriteBodyMesh(true);
                lightParams.SetCalculationMode(LightParams.CalculationMode.EmmsiveOnly);
                light.LightParams = lightParams;

                var loaded = Reload(light);
                // Deleting the source after loading shows that the loaded light relies on copies
                // under the project root.
                Directory.Delete(source, true);

                Assert.False(loaded.LoadFailure);
                var loadedParams = loaded.LightParams;
                Assert.Equal((0.8f, 2, true, LightParams.CalculationMode.EmmsiveOnly),
                    (loadedParams.GetFluxFactor(), loadedParams.GetLightCount(), loadedParams.GetLockOverwriteBodyMesh(), loadedParams.GetCalculationMode()));
                string xmlInLibrary = Path.Combine(LightningPath.LIBRARY_LUMINAIRE_XML, "Lamp-L1.xml");
                // The XML copy keeps its file name, while the IES copy is expected under the
                // light's name as Lamp.ies.
                string iesInLibrary = Path.Combine(LightningPath.LIBRARY_IES, "Lamp.ies");
                Assert.Equal("<luminaire/>", File.ReadAllText(Path.Combine(project.Root, xmlInLibrary)));
                Assert.Equal("IESNA", File.ReadAllText(Path.Combine(project.Root, iesInLibrary)));
                // The paths are sorted first, so the comparison does not depend on the order
                // GetReferenceFilePath returns them.
                Assert.Equal(new[] { iesInLibrary, xmlInLibrary }, loaded.GetReferenceFilePath().OrderBy(p => p));
            }
        }

        [Fact]
        public void LightRenderer_OverridesTheLightsParameters()
        {
            var light = new LFLight() { Name = "Lamp" };
            var lightParams = light.LightParams;
            lightParams.m_LightFlux = 1200;
            lightParams.mColorTemperature = 3000;
            light.LightParams = lightParams;
            var renderer = new LFLightRenderer() { Light = light };

            // The overrides start from the light's flux of 1200 and colour temperature of 3000,
            // with a light count of 1.
            renderer.InitializeOverrideLightParams();
            Assert.Equal(1200, renderer.OverrideLightFlux);
            Assert.Equal(3000, renderer.OverrideColorTemperature);
            Assert.Equal(1, renderer.OverrideLightParams.GetLightCount());
            // Changing the override flux alters only the renderer's copy; the light keeps 1200.
            renderer.OverrideLightFlux = 800;
            Assert.Equal(800, renderer.OverrideLightParams.m_LightFlux);
            Assert.Equal(1200, light.LightParams.m_LightFlux);
            Assert.Equal(light.Guid, renderer.LightId);

            // A divide count of (0, -3) is expected to come back from loading as (1, 1), while the
            // shadow size and the override flux survive unchanged.
            renderer.DivideNum = new LFVector2(0, -3);
            renderer.mShadowTextureSize = LFLightRenderer.ShadowTextureSize.x512;
            var loaded = Reload(renderer);
            Assert.Equal(LFLightRenderer.ShadowTextureSize.x512, loaded.mShadowTextureSize);
            Assert.Equal(1, loaded.DivideNum.x);
            Assert.Equal(1, loaded.DivideNum.y);
            Assert.Equal(800, loaded.OverrideLightFlux);
        }
        #endregion

        #region Job 11: trees
        /// <summary>
        /// Builds trunk → branch → leaf, then checks template copies, reparenting, reloads and
        /// removal.
        /// </summary>
        [Fact]
        public void Tree_BuildsCopiesAndReloadsItsFunctionHierarchy()
        {
            var tree = new LFTree();
            var trunk = tree.AddTreeFunction<LFTreeFunctionAsset>(null);
            var branch = tree.AddTreeFunction<LFTreeFunctionAsset>(trunk);
            var leaf = tree.AddTreeFunction<LFTreeFunctionAsset>(branch);
            Assert.Same(trunk, branch.parent);
            Assert.Equal(new[] { branch.guid }, trunk.ChildGuids);

            var template = new LFTreeTemplate();
            var copy = new LFTree() { mLFTreeTemplate = template };
            template.mTreeFunctionsAssets = tree.mTreeFunctionsAssets;
            // FromTemplate yields three functions with none of the source Guids, and each copy
            // links to its copied parent.
            copy.FromTemplate();
            Assert.Equal(3, copy.mTreeFunctionsAssets.Count);
            Assert.DoesNotContain(copy.mTreeFunctionsAssets, f => f.guid == trunk.guid);
            Assert.Same(copy.mTreeFunctionsAssets[0], copy.mTreeFunctionsAssets[1].parent);
            Assert.Equal(copy.mTreeFunctionsAssets[1].guid, copy.mTreeFunctionsAssets[2].ParentId);
            // A node moved under a later node comes before its parent in the list.
            var reparented = new LFTree();
            reparented.CopyTreeFunctionsAssets(tree.mTreeFunctionsAssets);
            reparented.mTreeFunctionsAssets[1].SetParent(reparented.mTreeFunctionsAssets[2]);
            // Copying the reparented list must carry the new link: index 1's ParentId names index
            // 2, and index 2 lists index 1 as its only child.
            copy.CopyTreeFunctionsAssets(reparented.mTreeFunctionsAssets);
            Assert.Equal(copy.mTreeFunctionsAssets[2].guid, copy.mTreeFunctionsAssets[1].ParentId);
            Assert.Same(copy.mTreeFunctionsAssets[1], Assert.Single(copy.mTreeFunctionsAssets[2].children));

            // Each seed must land in 0 to 9999 inclusive and survive a reload unchanged.
            tree.RandomizeTree();
            Assert.All(tree.mTreeFunctionsAssets, f => Assert.InRange(f.seed, 0, 9999));
            var loaded = Reload(tree);
            Assert.Same(loaded.mTreeFunctionsAssets[0], loaded.mTreeFunctionsAssets[1].parent);
            Assert.Same(loaded.mTreeFunctionsAssets[2], Assert.Single(loaded.mTreeFunctionsAssets[1].children));
            Assert.Equal(tree.mTreeFunctionsAssets.Select(f => f.seed), loaded.mTreeFunctionsAssets.Select(f => f.seed));

            tree.mSelectedFunctionIndex = 2;
            // Removing branch leaves trunk and leaf in the list and detaches branch both ways. The
            // selected index of 2, past the end of the two-entry list, is expected to be 0.
            tree.RemoveFunction(branch);
            Assert.Equal(new[] { trunk, leaf }, tree.mTreeFunctionsAssets);
            Assert.Equal(0, tree.mSelectedFunctionIndex);
            Assert.Empty(trunk.ChildGuids);
            Assert.Equal(Guid.Empty, branch.ParentId);
            Assert.Null(branch.parent);
        }

        [Fact]
        public void TreeTemplate_KeepsBarkAndLeafMaterials()
        {
            var bark = new LFMaterial() { Name = "Bark" };
            var leaf = new LFMaterial() { Name = "Leaf" };
            var template = new LFTreeTemplate();

            // The array order assigns bark first and leaf second, and TreeMaterialIds follows the
            // same order.
            template.SetMaterials(new[] { bark, leaf });
            Assert.Same(bark, template.mBarkMaterial);
            Assert.Same(leaf, template.mLeafMaterial);
            Assert.Equal(new[] { bark.Guid, leaf.Guid }, template.TreeMaterialIds);

            var loaded = Reload(template);
            var constructor = new LFConstructor();
            constructor.ManageImportItem(loaded);
            constructor.ManageImportItem(Reload(leaf));
            // Only the leaf material was imported, so the bark slot stays null while the leaf slot
            // resolves.
            Assert.Null(loaded.mBarkMaterial);
            Assert.Equal("Leaf", loaded.mLeafMaterial.Name);
        }
        #endregion

        #region Job 12: animation curves
        [Fact]
        public void AnimationCurve_EditsAndBuildsKeys()
        {
            var linear = LFAnimationCurve.Linear(0, 0, 2, 4);
            Assert.Equal(new[] { 0.0f, 2.0f }, linear.keys.Select(k => k.time));
            Assert.Equal(new[] { 0.0f, 2.0f }, linear.keys.Select(k => k.inTangent));
            // Worked value: the slope is (4 - 0) / (2 - 0) = 2, so the first key leaves at 2 and
            // the last key arrives at 2, with the outer tangents 0.
            Assert.Equal(new[] { 2.0f, 0.0f }, linear.keys.Select(k => k.outTangent));
            // Equal start and end times give a single key.
            Assert.Single(LFAnimationCurve.Linear(1, 2, 1, 3).keys);
            Assert.All(LFAnimationCurve.Constant(0, 1, 5).keys, k => Assert.Equal((5.0f, 0.0f, 0.0f), (k.value, k.inTangent, k.outTangent)));
            Assert.All(LFAnimationCurve.EaseInOut(0, 0, 1, 1).keys, k => Assert.Equal((0.0f, 0.0f), (k.inTangent, k.outTangent)));

            // AddKey appends at index 2 without sorting, so FindKey reports 2 until Sort moves the
            // key to index 1.
            Assert.Equal(2, linear.AddKey(1.0f, 3.0f));
            Assert.Equal(2, linear.FindKey(1.0f));
            linear.Sort();
            Assert.Equal(new[] { 0.0f, 1.0f, 2.0f }, linear.keys.Select(k => k.time));
            Assert.Equal(1, linear.FindKey(1.0f));
            Assert.Equal(-1, linear.FindKey(1.5f));
            linear.SetValue(1, 9.0f);
            linear.SetTime(1, 0.5f);
            Assert.Equal((0.5f, 9.0f), (linear[1].time, linear[1].value));
            linear.RemoveKey(0);
            Assert.Equal(new[] { 0.5f, 2.0f }, linear.keys.Select(k => k.time));
            Assert.Equal(2, linear.GetKeyCount());
            Assert.Equal(2, linear.length);
            // Two new base curves are expected to compare unequal through object Equals.
            Assert.False(new LFAnimationBaseCurve().Equals((object)new LFAnimationBaseCurve()));
        }
        #endregion

        #region Job 14: scene settings
        [Fact]
        public void Scene_KeepsPrefabInstancesAndLazySettings()
        {
            var scene = new LFScene();
            var instance = new LFPrefabInstance(new LFPrefab());
            // A duplicate instance and a null are both expected to be ignored.
            scene.AddPrefabInstance(instance);
            scene.AddPrefabInstance(instance);
            scene.AddPrefabInstance(null);
            Assert.Same(instance, Assert.Single(scene.PrefabInstances));
            scene.RemovePrefabInstance(instance);
            Assert.Empty(scene.PrefabInstances);

            // Each settings property returns the same object on every read, so edits made through
            // it stick.
            Assert.Same(scene.RecordSettings, scene.RecordSettings);
            Assert.Same(scene.PlayableSettings, scene.PlayableSettings);
            Assert.Same(scene.HierarchySettings, scene.HierarchySettings);
            Assert.Same(scene.POVSettings, scene.POVSettings);

            var pov = new LFPOV();
            scene.RecordSettings.Add(pov);
            scene.RecordSettings.Add(pov);
            // A material is not a point of view and is expected to stay out of the record list, as
            // is the second add of the same pov.
            scene.RecordSettings.Add(new LFMaterial());
            Assert.Equal(pov.Guid, Assert.Single(scene.RecordSettings.mRecordPovs.mRecordItems).mGuid);

            scene.POVSettings.Add(pov);
            Guid thumb = scene.POVSettings.FindThumbGuid(pov);
            // Adding the same pov again keeps its first thumbnail Guid.
            scene.POVSettings.Add(pov);
            Assert.NotEqual(Guid.Empty, thumb);
            Assert.Equal(thumb, scene.POVSettings.FindThumbGuid(pov));

            var first = new LFGameObject();
            var second = new LFGameObject();
            scene.PlayableSettings.Add(first);
            // Insert(0) puts second ahead of first, and the repeated Add of first adds nothing.
            scene.PlayableSettings.Insert(0, second);
            scene.PlayableSettings.Add(first);
            Assert.Equal(new[] { second.Guid, first.Guid }, scene.PlayableSettings.mPlayableIds);
            scene.HierarchySettings.mPickable.Add(first.Guid);

            var loaded = Reload(scene);
            // The reloaded record item must keep its nested LFRecordPov type.
            Assert.IsType<LFRecordSettings.LFRecordPovs.LFRecordPov>(Assert.Single(loaded.RecordSettings.mRecordPovs.mRecordItems));
            Assert.Equal(thumb, loaded.POVSettings.FindThumbGuid(pov));
            Assert.Equal(scene.PlayableSettings.mPlayableIds, loaded.PlayableSettings.mPlayableIds);
            Assert.Equal(first.Guid, Assert.Single(loaded.HierarchySettings.mPickable));

            // The record list's remove method is called by the name Remvoe as it stands.
            scene.RecordSettings.Remvoe(pov);
            Assert.Empty(scene.RecordSettings.mRecordPovs.mRecordItems);
            scene.POVSettings.Remove(pov);
            Assert.Empty(scene.POVSettings.mPOVIds);
        }

        /// <summary>
        /// Settings saved before thumbnails were keyed get a thumbnail for each point of view.
        /// </summary>
        [Fact]
        public void POVSettings_MakesMissingThumbnailsAfterLoading()
        {
            var settings = new LFPOVSettings() { mThumbIds = null };
            var pov = new LFPOV();
            settings.mPOVIds.Add(pov.Guid);

            // OnAfterDeserialize is called directly, as a loader would call it, with no thumbnail
            // table present.
            settings.OnAfterDeserialize();

            Assert.NotEqual(Guid.Empty, settings.FindThumbGuid(pov));
        }
        #endregion

        #region Job 15: copy values
        /// <summary>
        /// CopyTo copies saved values from one object to another that already exists, while the
        /// target keeps its identity.
        /// </summary>
        [Fact]
        public void CopyTo_GivesTheSavedValuesAndKeepsTheOwnGuid()
        {
            var texture = new LFTexture();
            var source = new LFMaterial() { Name = "Wood", ReferenceGuid = Guid.NewGuid(), m_Metalic = 0.3f, Cutoff = 0.35f, SmoothnessTextureChannel = 1 };
            source.SetColor(new LFColor(1, 0, 0, 0.5f));
            source.SetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex, texture);
            var copy = new LFMaterial();
            Guid copyGuid = copy.Guid;

            source.CopyTo(copy);

            // The target's Guid is kept, but the source's ReferenceGuid, name, values, mode and
            // shared texture all come across.
            Assert.Equal(copyGuid, copy.Guid);
            Assert.Equal(source.ReferenceGuid, copy.ReferenceGuid);
            Assert.Equal("Wood", copy.Name);
            Assert.Equal(0.3f, copy.m_Metalic);
            Assert.Equal((0.35f, 1.0f), (copy.Cutoff, copy.SmoothnessTextureChannel));
            Assert.Equal(0.5f, copy.m_Color.a);
            Assert.Equal(LFMaterial.RenderingMode.Transparent, copy.Mode);
            Assert.Same(texture, copy.GetTexture(LFMaterial.LFTexEnviroment.TextureType._MainTex));
            // FileName is built from the copy's own Guid plus the material extension, not from the
            // source's Guid.
            Assert.Equal(copyGuid + LFObject.LIGHTNING_EXTENSION.MATERIAL, copy.FileName);

            var lamp = Scene.NewObject("Lamp", null, 0, 0, 0);
            var other = Scene.NewObject("Other", null, 0, 0, 0);
            Guid otherTransformGuid = other.Transform.Guid;
            lamp.CopyTo(other);
            Assert.Equal("Lamp", other.Name);
            // Copying a game object takes Lamp's name but keeps Other's own transform Guid.
            Assert.Equal(otherTransformGuid, other.Transform.Guid);
        }
        #endregion
    }
}
