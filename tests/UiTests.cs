using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using MelvaTix.WordAddIn;
using MelvaTix.WordAddIn.UI;
using Xunit;

public class UiTests
{
    [Fact]
    public void EveryRibbonIdHasItsWordsAndEveryCallbackExists()
    {
        XElement[] elements = XDocument.Parse(new Ribbon().GetCustomUI("Microsoft.Word.Document")).Root.DescendantsAndSelf().ToArray();
        XElement[] controls = elements.Where(e => e.Attribute("id") != null).ToArray();
        Assert.Equal(RibbonLabels.LabelledIds.OrderBy(id => id), controls.Select(c => c.Attribute("id").Value).OrderBy(id => id));
        foreach (XElement control in controls)
        {
            string id = control.Attribute("id").Value;
            if (control.Attribute("getScreentip") != null) { Assert.Contains(id, RibbonLabels.ScreentippedIds); }
            if (control.Attribute("getSupertip") != null) { Assert.Contains(id, RibbonLabels.SupertippedIds); }
        }
        foreach (XAttribute callback in elements.SelectMany(e => e.Attributes())
            .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")))
        {
            Assert.True(typeof(Ribbon).GetMethod(callback.Value, BindingFlags.Public | BindingFlags.Instance) != null, callback.Value);
        }
    }

    [Fact]
    public void EveryStringsMemberFindsItsTextWithItsPlaceholders()
    {
        foreach (PropertyInfo property in typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            string text = (string)property.GetValue(null);
            Assert.False(string.IsNullOrEmpty(text) || text == property.Name, property.Name);
        }
        foreach (MethodInfo method in typeof(Strings).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => !m.IsSpecialName))
        {
            object[] args = method.GetParameters().Select(p => p.ParameterType == typeof(int) ? (object)7 : "<" + p.Name + ">").ToArray();
            string text = (string)method.Invoke(null, args);
            Assert.NotEqual(method.Name, text);
            foreach (object arg in args) { Assert.Contains(arg.ToString(), text); }
        }
    }

    [Fact]
    public void ProgressDialogGivesBackTheWorksResultOrItsException()
    {
        Assert.Equal(42, ProgressDialog.Run(null, "result", token => 42));
        InvalidOperationException failure = new InvalidOperationException("failed");
        Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => ProgressDialog.Run<int>(null, "failure", token => { throw failure; })));
    }

    [Fact]
    public void ProgressDialogCancelReachesTheWork()
    {
        bool cancelled = ProgressDialog.Run(null, "cancel", token =>
        {
            Form dialog = Application.OpenForms.OfType<ProgressDialog>().Single();
            dialog.BeginInvoke(new Action(() => dialog.Controls.OfType<Button>().Single().PerformClick()));
            return token.WaitHandle.WaitOne(10000);
        });
        Assert.True(cancelled);
    }
}
