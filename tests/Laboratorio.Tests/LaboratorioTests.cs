/*
 * Tests the Laboratorio tool names, the LabStore settings file and the LabDocker control. Each
 * test gets its own temporary XDG_DATA_HOME and resets custom tool names in the constructor and in
 * Dispose, so ToolDefinitions' shared names do not carry from one test to the next. The store
 * tests save dictionaries and load them back, check the .bak copy kept on overwrite, and check the
 * one-time import of an older profiles file. The docker tests check the tool list and inputs, an
 * options dictionary serialized with JavaScriptSerializer and read with System.Text.Json, range
 * checks on the bleed field, and what Run saves and shows when the run fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Web.Script.Serialization;
using BelteNex.Laboratorio;
using Xunit;

namespace Laboratorio.Tests;

/// <summary>
/// The store lives under LocalApplicationData, which Mono takes from XDG_DATA_HOME: each test points
/// it at a fresh temporary folder. One class, so the tests never share that variable concurrently.
/// </summary>
public sealed class LaboratorioTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "lab-tests-" + System.Guid.NewGuid().ToString("N"));

    public LaboratorioTests()
    {
        Directory.CreateDirectory(home);
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Clears any custom names left by another test before this one starts.
        ToolDefinitions.ApplyNames(null);
    }

    public void Dispose()
    {
        ToolDefinitions.ApplyNames(null);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Array.Find returns null when no tool has the id, so a wrong id fails at the first member
    /// access.
    /// </summary>
    static ToolDefinition Tool(string id) => System.Array.Find(ToolDefinitions.All, t => t.Id == id);

    [Fact]
    public void ApplyNames_UsesValidCustomNamesAndRestoresDefaults()
    {
        // Cases: padded text is trimmed and used; "<b>" is refused, as are a 51-character name and
        // a blank one, so those tools keep their default names.
        ToolDefinitions.ApplyNames(new Dictionary<string, object> { ["banner"] = "  BANNER DE LONA ", ["faixa"] = "<b>", ["lona"] = new string('x', 51), ["custom"] = "  " });
        Assert.Equal("BANNER DE LONA", Tool("banner").Name);
        Assert.Equal("FAIXA", Tool("faixa").Name);
        Assert.Equal("REFORÇO E ILHÓS", Tool("lona").Name);
        Assert.Equal("PERSONALIZADO", Tool("custom").Name);
        // A name dropped from the dictionary stops applying.
        ToolDefinitions.ApplyNames(new Dictionary<string, object>());
        Assert.Equal("BANNER", Tool("banner").Name);
    }

    [Fact]
    public void LabStore_SaveThenLoad_RoundTripsAndKeepsBackup()
    {
        // A fresh folder has no settings file, so Load returns an empty dictionary.
        Assert.Empty(LabStore.Load());
        LabStore.Save(new Dictionary<string, object> { ["OrderNumber"] = "123", ["Quantity"] = 2, ["Nesting"] = true, ["ToolNames"] = new Dictionary<string, object> { ["faixa"] = "FAIXA EM MADEIRA" } });
        LabStore.Save(new Dictionary<string, object> { ["OrderNumber"] = "456", ["Quantity"] = 3, ["Nesting"] = false, ["ToolNames"] = new Dictionary<string, object> { ["faixa"] = "FAIXA EM MADEIRA" } });
        var loaded = LabStore.Load();
        Assert.Equal("456", loaded["OrderNumber"]);
        // Values come back with their types: an int, a bool, and a nested Dictionary<string,
        // object>.
        Assert.Equal(3, loaded["Quantity"]);
        Assert.Equal(false, loaded["Nesting"]);
        Assert.Equal("FAIXA EM MADEIRA", ((Dictionary<string, object>)loaded["ToolNames"])["faixa"]);
        Assert.Contains("\"123\"", File.ReadAllText(Path.Combine(LabStore.Folder, "banner-settings.json.bak")));
    }

    [Fact]
    public void LabStore_Profiles_ImportsOlderFileOnceAndThenKeepsTheSettings()
    {
        // The older file sits in a BelteNex folder under the data home; the first Load takes both
        // its profiles and CustomerLogoPath.
        var old = Path.Combine(home, "BelteNex", "equipment-profiles.json");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        File.WriteAllText(old, "{\"Profiles\":[{\"Id\":\"p1\",\"Name\":\"Plotter\"}],\"CustomerLogoPath\":\"C:/logo.png\"}");
        var config = LabStore.Load();
        var profiles = LabStore.Profiles(config);
        Assert.Equal("Plotter", Assert.Single(profiles)["Name"]);
        Assert.Equal("C:/logo.png", config["CustomerLogoPath"]);
        LabStore.Save(config);
        // Once saved, the settings' Profiles win and the older file is not read again.
        File.WriteAllText(old, "{\"Profiles\":[]}");
        Assert.Equal("p1", Assert.Single(LabStore.Profiles(LabStore.Load()))["Id"]);
    }

    [Fact]
    public void Docker_ListsToolsWithCustomNamesAndBuildsTheOptionsTheWorkerReads()
    {
        // The saved tool "faixa" becomes the selected item, and the custom banner name appears in
        // the list.
        LabStore.Save(new Dictionary<string, object> { ["Tool"] = "faixa", ["ToolNames"] = new Dictionary<string, object> { ["banner"] = "BANNER DE LONA" }, ["OrderNumber"] = "123", ["MaterialName"] = "Lona fosca", ["Quantity"] = 2, ["Dpi"] = 150, ["Nesting"] = true });
        using var docker = new LabDocker(new object());
        Assert.Equal(7, docker.Tools.Items.Count);
        Assert.Equal("BANNER DE LONA", docker.Tools.Items[1].ToString());
        Assert.Equal("FAIXA", docker.Tools.SelectedItem.ToString());
        // The input fields built for the faixa tool, in order.
        Assert.Equal(new[] { "BleedCentimeters", "FaixaAdditionalWoodMarks", "FaixaAdditionalWoodCount", "FaixaWoodMarkMode", "FaixaAdditionalWoodPositionsCentimeters" }, docker.Inputs.Keys);

        // Serialized as WorkerClient writes it, read with the getters the worker uses on each field.
        var option = JsonDocument.Parse(new JavaScriptSerializer().Serialize(docker.Options())).RootElement;
        Assert.Equal(0, option.GetProperty("Product").GetInt32());
        Assert.Equal(2, option.GetProperty("Quantity").GetInt32());
        Assert.Equal(150, option.GetProperty("Dpi").GetInt32());
        // A bleed of 16 with no bleed saved, so this is the input's own value.
        Assert.Equal(16, option.GetProperty("BleedCentimeters").GetDouble());
        Assert.Equal("123", option.GetProperty("OrderNumber").GetString());
        Assert.Equal("Lona fosca", option.GetProperty("MaterialName").GetString());
        Assert.True(option.GetProperty("Nesting").GetBoolean());
        foreach (var name in new[] { "ExportFolder", "DimensionsPosition", "DimensionsColor" }) Assert.NotNull(option.GetProperty(name).GetString());
        // No assertion on these values: GetProperty throws if the name is missing, and the getter
        // throws if the type is wrong.
        foreach (var name in new[] { "FabricExtraCentimeters", "FabricSideExtraCentimeters", "LonaPanelSizeCentimeters", "LonaPanelOverlapCentimeters" }) option.GetProperty(name).GetDouble();
        foreach (var name in new[] { "TileExportAfterCreation", "RemnantAddCutLine", "RemnantDynamicOrderNumber", "LonaAddIlhos", "LonaPanelize", "DimensionsEnabled", "RegistrationMarks", "ExportAfterCreation" }) option.GetProperty(name).GetBoolean();
        // The worker rejects every fabric option.
        Assert.False(option.GetProperty("FabricUseAi").GetBoolean());
        Assert.False(option.GetProperty("FabricShrinkCompensation").GetBoolean());
        Assert.False(option.GetProperty("FaixaAdditionalWoodMarks").GetBoolean());
        Assert.Equal(0, option.GetProperty("FaixaWoodMarkMode").GetInt32());

        // The panels tool is a panelized lona, so the licence checks it as "visual.adesivo".
        docker.Tools.SelectedItem = Tool("panels");
        var panels = docker.Options();
        // Worked case: the panels tool gives Product 2 with LonaPanelize true and the seam colour
        // "0,92,170".
        Assert.Equal(2, panels["Product"]);
        Assert.Equal(true, panels["LonaPanelize"]);
        Assert.Equal("0,92,170", panels["SeamGuideColor"]);
    }

    [Fact]
    public void Docker_RefusesNumbersOutsideTheirBounds()
    {
        using var docker = new LabDocker(new object());
        docker.Tools.SelectedItem = Tool("faixa");
        var bleed = docker.Inputs["BleedCentimeters"];
        // 101 is above the 1–100 range, so Options throws with a message naming the bounds.
        bleed.Text = "101";
        Assert.Contains("entre 1 e 100", Assert.Throws<System.InvalidOperationException>(() => docker.Options()).Message);
        bleed.Text = "abc";
        Assert.Throws<System.InvalidOperationException>(() => docker.Options());
        // A comma decimal is accepted and read as 12.5.
        bleed.Text = "12,5";
        Assert.Equal(12.5, docker.Options()["BleedCentimeters"]);
    }

    [Fact]
    public void Docker_Run_SavesTheFieldsAndShowsTheFailure()
    {
        // The docker is hosted in a shown form because Button.PerformClick clicks only a control
        // that can be selected.
        using var form = new Form();
        using var docker = new LabDocker(new object());
        form.Controls.Add(docker);
        form.Show();
        docker.Tools.SelectedItem = Tool("banner");
        docker.Order.Text = "987";
        // An out-of-range bleed stops Run: the status shows the message, and no settings file is
        // written.
        docker.Inputs["BleedCentimeters"].Text = "500";
        docker.Run.PerformClick();
        Assert.StartsWith("Bolsa total (cm): informe", docker.Status.Text);
        Assert.False(File.Exists(Path.Combine(LabStore.Folder, "banner-settings.json")));

        // Past the options the run stops on this machine before a request is written: at the install
        // folder (registry) or at RegisterActiveObject (oleaut32).
        docker.Inputs["BleedCentimeters"].Text = "16";
        docker.Run.PerformClick();
        Assert.NotEqual("Executando…", docker.Status.Text);
        Assert.True(docker.Run.Enabled);
        Assert.False(Directory.Exists(RuntimePaths.RequestFolder));
        var saved = LabStore.Load();
        Assert.Equal("987", saved["OrderNumber"]);
        Assert.Equal("banner", saved["Tool"]);
    }
}
