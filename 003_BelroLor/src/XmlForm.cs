using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace BelroLor
{
	/// <summary>
	/// Shows the definition of a batch or a report, its node of the batch file, as a tree
	/// (the Definition view of diagnostic mode).
	/// </summary>
	public class XmlForm : Form
	{
		private TreeView treeXml;

		public XmlForm()
		{
			this.treeXml = new TreeView();
			this.treeXml.Dock = DockStyle.Fill;
			this.treeXml.Name = "treeXml";
			this.BackColor = SystemColors.Window;
			this.Controls.Add(this.treeXml);
			this.FormBorderStyle = FormBorderStyle.None;
		}

		public void DisplayXml(XmlNode node)
		{
			treeXml.BeginUpdate();
			treeXml.Nodes.Clear();
			if (node != null)
			{
				treeXml.Nodes.Add(BuildTreeNode(node));
			}
			treeXml.ExpandAll();
			treeXml.EndUpdate();
		}

		/// <summary>An element with text only shows as "Name: text"; other elements get a branch per child.</summary>
		private static TreeNode BuildTreeNode(XmlNode node)
		{
			if (node.ChildNodes.Count == 1 && node.FirstChild is XmlCharacterData)
			{
				return new TreeNode(node.Name + ": " + node.InnerText);
			}
			TreeNode treeNode = new TreeNode(node.Name);
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element)
				{
					treeNode.Nodes.Add(BuildTreeNode(child));
				}
			}
			return treeNode;
		}
	}
}
