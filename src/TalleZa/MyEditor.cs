/*
 * Renders a static info panel with credits, a version line and an optional license note taken from
 * AEBirthday's static fields; it edits no properties.
 */
using System;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace TalleZa
{
    public class MyEditor : EditorPart
    //EditorPartの継承
    {
        /// <summary>
        /// カスタム プロパティパネルに配置するコントロール群の描画処理
        /// </summary>
        /// <param name="writer">RenderContentsメソッドに渡された値</param>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("AE Birthday Web Part (UPS)<br>&copy; 2024 <a href='https://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
            // The version comes from a static field, so every editor instance shows the same
            // value.
            writer.Write("<br><span style='color:gray'>&nbsp;Version "+AEBirthday.version+"</span>");
            writer.Write("&nbsp;<a href='https://www.torvatec.example/apps/page.asp?Q=5787' target=_blank>(Details..)</a>");
            if (AEBirthday.licenseInfo != "") { writer.Write("<br/><font color=green>" + AEBirthday.licenseInfo + "</font>"); }
     }
    

        /// <summary>
        /// Left empty because there are no editor controls to load property values into.
        /// </summary>
        public override void SyncChanges()
        //基底クラスのSyncChangesをオーバーライド
        {
        }


        public override bool ApplyChanges()
        //プロパティパネルで[OK][Apply]ボタンがクリックされた時の処理
        //基底クラスのApplyChangesをオーバーライドしている
        {
            // Reports success without reading any input, so the web part's properties stay
            // unchanged.
            return true;
        }
    }
}
