using System.IO;
using camera;
using camera.utils;
using Xunit;

public class SysParasTests
{
    public SysParasTests()
    {
        // Each test starts with no database file and an empty paras dictionary.
        File.Delete(Path.Combine(mainForm.appPath, "camera.mdb"));
        SysParas.paras.Clear();
    }

    static string load(string name)
    {
        SysParas.paras.Clear();
        SysParas.getAllParas();
        return SysParas.paras[name];
    }

    [Fact]
    public void parameters_added_changed_and_saved_come_back_from_the_database()
    {
        Assert.Equal(0, SysParas.addParas("photoWidth", "358"));
        SysParas.getAllParas();
        Assert.Equal("358", load("photoWidth"));

        // The apostrophe checks that a quote in a value is stored as it is.
        Assert.Equal(0, SysParas.setParas("photoWidth", "it's 441"));
        Assert.Equal("it's 441", load("photoWidth"));

        SysParas.paras["photoWidth"] = "400";
        SysParas.saveAllParas();
        Assert.Equal("400", load("photoWidth"));
    }

    [Fact]
    public void adding_a_name_that_is_there_shows_an_error_and_changes_nothing()
    {
        Assert.Equal(0, SysParas.addParas("backColor", "蓝色"));
        SysParas.paras.Clear();

        TextWriter stderr = System.Console.Error;
        StringWriter error = new StringWriter();
        System.Console.SetError(error);
        // A duplicate name gives −1 and an error on Console.Error, which is restored straight
        // afterwards so that later output goes to the real stream.
        Assert.Equal(-1, SysParas.addParas("backColor", "红色"));
        System.Console.SetError(stderr);
        Assert.Contains("保存参数出错:backColor=红色", error.ToString());
        Assert.Equal("蓝色", load("backColor"));
    }
}
