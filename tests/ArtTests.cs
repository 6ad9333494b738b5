/*
 * Checks the mod's art: the spawn gun's previews of device models, preview meshes written to disk
 * and read back, one warning per missing or unreadable file, the WAV reader, and the palette
 * texture that tracks a device's colour. Most tests start a new level and drive the game through
 * Game and Play, then read back the gun, the log and ElectricAssets.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

namespace Tests
{
    public class ArtTests
    {
        [Fact]
        public void SpawnPreview_TheGunHoldingOurCrateShowsTheDevicesModel()
        {
            Play.NewLevel();
            var model = ElectricAssets.Mesh("lamp");
            Assert.True(Game.SelectCrate("Lamp"));
            // previewMesh changes as soon as the crate is selected, while the two placer previews
            // are checked only after 1.1 s of game time.
            Assert.Same(model, Game.Gun.previewMesh.sharedMesh);
            Game.Run(1.1f);
            Assert.Same(model, Game.Gun.placerPreviewMesh.sharedMesh);
            Assert.Same(model, Game.Gun.placerPreviewMesh2.sharedMesh);
            // Because previewMesh is the very mesh that Mesh("lamp") returned, this is the name
            // that mesh carries here.
            Assert.Equal("ValneLioNoPreview", Game.Gun.previewMesh.sharedMesh.name);

            // Held, the gun's own update shows the model too; a crate of the game's shows its own.
            Play.Take(Game.Right, Game.Gun.transform.position);
            Assert.Same(model, Game.Gun.placerPreviewMesh.sharedMesh);
            Game.SelectCrate("Baseball");
            Game.Run(0.1f);
            Assert.Equal("Sphere", Game.Gun.placerPreviewMesh.sharedMesh.name);
            Play.Drop(Game.Right);

            Assert.Equal("ValneLioNoPreview", Play.EarlyPreview.name);
            Assert.Equal(0, Play.EarlyPreview.vertexCount);
        }

        [Fact]
        public void SpawnPreview_ABuiltDevicesModelIsKeptTwoSecondsOn_AndAKeptOneIsReadAtStart()
        {
            Play.NewLevel();
            var kept = Path.Combine(Play.Previews, "bulb.mesh");
            // The bulb is spawned with 2.2, a little over the two seconds in the test's name, and
            // its mesh file must exist afterwards.
            Play.Spawn("Bulb", 2.2f);
            Assert.True(File.Exists(kept));
            Game.SelectCrate("Bulb");
            Assert.Equal("ValneLioPreview_Bulb", Game.Gun.previewMesh.sharedMesh.name);
            // The preview is named after the crate title, and its vertex count matches the mesh
            // read back from the kept file.
            Assert.Equal(AssetFiles.ReadMesh(kept, "read").vertexCount, Game.Gun.previewMesh.sharedMesh.vertexCount);

            // No Warning Light is spawned in this test, yet its preview already has the
            // ValneLioPreview_ name.
            Game.SelectCrate("Warning Light");
            Assert.Equal("ValneLioPreview_Warning Light", Game.Gun.previewMesh.sharedMesh.name);
        }

        [Fact]
        public void Art_AMissingOrUnreadableFileWarnsOnce_AndTheDeviceStillWorks()
        {
            Play.NewLevel();
            Play.Spawn("Generator");
            Play.Spawn("Electromagnet");
            Play.Spawn("Generator");
            var log = Play.Since(0);
            // Generator is spawned twice, yet each warning must appear exactly once in the log
            // since its start.
            Assert.Single(log, l => l.Contains("[Warning] Electricity: could not read generator_clock.mesh"));
            Assert.Single(log, l => l.Contains("[Warning] Electricity: missing UserData/SyleTra/electric/magnet_hum.wav"));
            Assert.Single(log, l => l.Contains("[Warning] Electricity: missing UserData/SyleTra/electric/generator.png"));
            // Both generators still count as items and every item is alive, so missing art does
            // not stop a device.
            Assert.True(PowerManager.Items.Count(i => i.kind == "Generator") == 2 && PowerManager.Items.All(i => i.IsAlive));
            Assert.Null(ElectricAssets.Clip("magnet_hum"));
        }

        [Fact]
        public void Art_AWavWithoutDataOrNot16BitGivesNoClip()
        {
            var folder = Path.Combine(Path.GetTempPath(), "electricity-wav-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            // Builds a minimal RIFF file: a 16-byte fmt chunk with format 1, two channels, 8000 Hz
            // and the given bits per sample, with byte rate and block align left zero, then an
            // optional data chunk of 1600 zero bytes.
            string Wav(string name, short bits, bool data)
            {
                var fmt = new byte[16];
                BitConverter.GetBytes((short)1).CopyTo(fmt, 0);
                BitConverter.GetBytes((short)2).CopyTo(fmt, 2);
                BitConverter.GetBytes(8000).CopyTo(fmt, 4);
                BitConverter.GetBytes(bits).CopyTo(fmt, 14);
                var body = new System.Collections.Generic.List<byte>();
                body.AddRange("WAVEfmt "u8.ToArray()); body.AddRange(BitConverter.GetBytes(16)); body.AddRange(fmt);
                if (data) { body.AddRange("data"u8.ToArray()); body.AddRange(BitConverter.GetBytes(1600)); body.AddRange(new byte[1600]); }
                var file = "RIFF"u8.ToArray().Concat(BitConverter.GetBytes(body.Count)).Concat(body).ToArray();
                var path = Path.Combine(folder, name + ".wav");
                File.WriteAllBytes(path, file);
                return path;
            }
            var clip = AssetFiles.ReadWav(Wav("good", 16, true), "good");
            // 1600 bytes at two channels of two bytes each make 400 samples, and 400 / 8000 Hz
            // gives 0.05 s.
            Assert.Equal(400, clip.samples);
            Assert.Equal(2, clip.channels);
            Assert.Equal(0.05f, clip.length, 3);
            Assert.Null(AssetFiles.ReadWav(Wav("nodata", 16, false), "nodata"));
            Assert.Null(AssetFiles.ReadWav(Wav("eight", 8, true), "eight"));
        }

        [Fact]
        public void Art_ThePalettesColourBlockFollowsPaint()
        {
            Play.NewLevel();
            var strip = Play.SpawnAt<PowerStrip>("Power Strip", 0f);
            Play.Take(Game.Right, Play.Handle(strip.body).position);
            Game.Right.PressB();
            Game.Run(0.1f);
            Play.Drop(Game.Right);
            // The strip's model is the child renderer named ValneLioModel whose mesh name ends in
            // strip; the B press above has just stepped its colour.
            var model = strip.body.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "ValneLioModel" && r.GetComponent<MeshFilter>().sharedMesh.name.EndsWith("strip"));
            var picture = (Texture2D)model.sharedMaterial.GetTexture("_BaseMap");
            Assert.Same(ElectricAssets.Palette(strip.Colour), picture);
            // In Unity's bottom-up pixel rows, (0, height - 1) is the top-left corner, which must
            // hold the current colour's tint, while the bottom-right corner stays white.
            Assert.Equal(ElectricAssets.Colours[strip.Colour].tint, picture.GetPixel(0, picture.height - 1));
            Assert.Equal(Color.white, picture.GetPixel(picture.width - 1, 0));
        }
    }
}
