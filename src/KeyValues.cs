/*
 * Downloads an XML document over HTTP and flattens it into an ordered list of label/value pairs
 * that callers look up by label. Each attribute becomes a pair of its name and value. For an
 * element with no attributes, its text is stored under the element's name. Lookups scan the list
 * in order and return the first pair whose label matches.
 */
using System;
using System.Net;
using System.Collections;
using System.Xml;
using System.IO;

namespace BRIROVEL {
	internal struct LabVal {
		public string lab;
		public string val;
		public LabVal(string xlab,string xval) {
			lab = xlab;
			val = xval;
		}
	}
	internal class KeyValues {
		private ArrayList LabValList = new ArrayList();
		private bool debug = false;
		
		public KeyValues(string url,bool xdebug) {
			debug = xdebug;

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			// Any exception from GetResponse escapes the constructor, while parse errors are
			// handled inside DecodeXml.
			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

			Stream s = resp.GetResponseStream();
			XmlTextReader reader = new XmlTextReader(s);
			// A null resolver stops the reader from fetching external resources, such as DTDs,
			// that the document refers to.
			reader.XmlResolver = null;
			DecodeXml(reader);
			resp.Close();
		}
		private void DecodeXml(XmlReader reader) {
			LabVal lb;
			string label = null;
			try {
				while(reader.Read()) {
					switch (reader.NodeType){
						case XmlNodeType.Element: 
							if(reader.AttributeCount > 0) {
								// Clearing the label means text inside an element that has
								// attributes is not recorded.
								label = null ;
								while(reader.MoveToNextAttribute()) {
									if(reader.Name == null || reader.Value == null)
										continue;
									lb = new LabVal(reader.Name,reader.Value);
									LabValList.Add(lb);
								}
							}
							else
								label = reader.Name;
							
							break;
						case XmlNodeType.Text: 
							if(label != null) {
								lb = new LabVal(label,reader.Value);
								LabValList.Add(lb);
							}
							break;
						case XmlNodeType.Attribute:
							break;
						case XmlNodeType.ProcessingInstruction:
							break;
						case XmlNodeType.Comment: 
							break;
						case XmlNodeType.Document: 
							break;
						case XmlNodeType.DocumentType: 
							break;
						case XmlNodeType.DocumentFragment:
							break;
						case XmlNodeType.Notation:
							break;
						case XmlNodeType.Whitespace: 
							break;
					}
				}
			}
			catch {
				int i,n;
				// On any parse error, all pairs collected so far are removed, leaving an empty
				// list, so every later lookup misses.
				for(i = 0,n = LabValList.Count;i < n;i++) {
					LabValList.RemoveAt(0);
				}
			}
		}
		public string getLabel(string lab) {
			LabVal word;
			int i,n;
			for(i = 0,n = LabValList.Count;i < n;i++) {
				word = (LabVal)LabValList[i];
				if(word.lab == lab)
					return word.val;
			}
			return null;
		}
		public int getIntLabel(string lab) {
			LabVal word;
			int i,n;
			for(i = 0,n = LabValList.Count;i < n;i++) {
				word = (LabVal)LabValList[i];
				// Throws FormatException when the value is not a number; a missing label returns
				// 0, the same as a stored "0".
				if(word.lab == lab)
					return Convert.ToInt32(word.val);
			}
			return 0;
		}
	}
}
