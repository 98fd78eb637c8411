/*
 * Reads a voice configuration document rooted at VoiceMgr and builds the XML messages exchanged
 * with the voice panel. The document holds languages/language/country entries with localized
 * description children and a voices/voice list with alias, name and id. Lookups return an empty
 * string or null when the document or a match is missing, and fall back to entries marked
 * default="1" or to a country's first voice. Replies start from getResultSkeleton, are marked
 * failed by markXMLAsError and read back by getVPResult, while makeVPRequest serializes a request.
 */
using System;
using System.Xml;
using Fendania.CommonUtils;

namespace Fendania.AnaSpeech
{
    public class VoiceXML
    {
        /// <summary>
        /// Finds the first description whose text equals Language exactly and returns its language
        /// id, with "-" and the country id appended when that id is not empty; e.g. language id
        /// "en" and country id "US" give "en-US". Returns "" when doc is null or nothing matches.
        /// </summary>
        public static string getLanguageCode(XmlDocument doc, string Language)
        {
            string result = "";
            string countryCode;

            if (doc != null)
            {
                XmlNodeList nodes = XMLUtils.getNodeList(doc.FirstChild, "/VoiceMgr/languages/language/country/description");
                bool bFound = false;
                int i = 0;

                // i is not advanced on a match, so bFound alone ends the loop and nodes[i] stays
                // the matched description.
                while (!bFound && (i < nodes.Count))
                {
                    if (XMLUtils.getNodeText(nodes[i], XMLUtils.TextElems.AsIs) == Language)
                    {
                        bFound = true;
                        if ((nodes[i].ParentNode != null) && (nodes[i].ParentNode.ParentNode != null))
                        {
                            result = XMLUtils.getNodeAttribute(nodes[i].ParentNode.ParentNode, "id");
                            countryCode = XMLUtils.getNodeAttribute(nodes[i].ParentNode, "id");
                            if (countryCode != "")
                                result += "-" + countryCode;
                        }
                    }
                    else
                        i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Picks a country's description for a locale in three steps: both lang and country
        /// attributes matching, then lang only, then the one marked default="1"; "" when country is
        /// null or none exists.
        /// </summary>
        public static string getLanguageDescription(XmlNode country, string LocLang, string LocCountry)
        {
            string result = "";

            if (country != null)
            {
                XmlNode node = XMLUtils.getSingleNode(country, "./description[@lang=\"" + LocLang + "\" and @country=\"" + LocCountry + "\"]");
                if (node != null)
                    result = XMLUtils.getNodeText(node, XMLUtils.TextElems.AsIs);
                else
                {
                    node = XMLUtils.getSingleNode(country, "./description[@lang=\"" + LocLang + "\"]");
                    if (node != null)
                        result = XMLUtils.getNodeText(node, XMLUtils.TextElems.AsIs);
                    else
                    {
                        node = XMLUtils.getSingleNode(country, "./description[@default=\"1\"]");
                        if (node != null)
                            result = XMLUtils.getNodeText(node, XMLUtils.TextElems.AsIs);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gives the name of the Lang/Country language as written in the InWhichLang/InWhichCountry
        /// locale; "" if doc or the country is missing.
        /// </summary>
        public static string getLanguageNameInLocale(XmlDocument doc, string Lang, string Country, string InWhichLang, string InWhichCountry)
        {
            if (doc != null)
            {
                XmlNode country = GetCountryNode(doc, Lang, Country);
                if (country != null)
                    return VoiceXML.getLanguageDescription(country, InWhichLang, InWhichCountry);
            }

            return "";
        }

        /// <summary>
        /// Returns the country with id loc_country under language loc_lang, else that language's
        /// default="1" country, else null.
        /// </summary>
        public static XmlNode GetCountryNode(XmlDocument doc, string loc_lang, string loc_country)
        {
            XmlNode retNode = null;

            if (doc != null)
            {
                retNode = XMLUtils.getSingleNode(doc.FirstChild, "/VoiceMgr/languages/language[@id=\"" + loc_lang + "\"]/country[@id=\"" + loc_country + "\"]");
                if (retNode == null)
                    retNode = XMLUtils.getSingleNode(doc.FirstChild, "/VoiceMgr/languages/language[@id=\"" + loc_lang + "\"]/country[@default=\"1\"]");
            }

            return retNode;
        }

        /// <summary>
        /// Matches Alias case-insensitively against each voice's first alias child, and the first
        /// match wins. When none matches, it takes the first voice listed under the
        /// language/country country, trying loc_language/loc_country only when that lookup returns
        /// null. Alias must not be null, because ToLower is called on it.
        /// </summary>
        public static XmlNode GetVoiceNodeByAlias(XmlDocument doc, string Alias, string language, string country, string loc_language, string loc_country)
        {
            XmlNodeList voices;
            XmlNode voice, alias, aliasNode = null;
            XmlNode country_node;
            string id;
            int i;

            if (doc != null)
            {
                voices = XMLUtils.getNodeList(XMLUtils.getRootElement(doc), "/VoiceMgr/voices/voice");
                i = 0;
                while ((aliasNode == null) && (i < voices.Count))
                {
                    voice = voices[i];
                    alias = XMLUtils.getSingleNode(voice, "./alias");
                    if (alias != null)
                        if (XMLUtils.getNodeText(alias, XMLUtils.TextElems.AsIs).ToLower() == Alias.ToLower())
                            aliasNode = voice;
                        else
                            i++;
                    else
                        i++;
                }

                if (aliasNode == null)
                {
                    // selected item not found, select first item of the country

                    country_node = VoiceXML.GetCountryNode(doc, language, country);
                    if (country_node == null)
                        country_node = VoiceXML.GetCountryNode(doc, loc_language, loc_country);
                    if (country_node != null)
                    {
                        aliasNode = XMLUtils.getSingleNode(country_node, "./voices/voice");
                        id = XMLUtils.getNodeAttribute(aliasNode, "id");
                        // The country's voice child is used only for its id; the returned node is
                        // the matching entry in /VoiceMgr/voices, or null if none has that id.
                        aliasNode = VoiceXML.GetVoiceNodeByID(doc, id);
                    }
                }
            }

            return aliasNode;
        }
        /// <summary>
        /// Exact, case-sensitive match on the id attribute; null when doc is null or no voice has
        /// VoiceID.
        /// </summary>
        public static XmlNode GetVoiceNodeByID(XmlDocument doc, string VoiceID)
        {
            XmlNode retNode = null;

            if (doc != null)
                retNode = XMLUtils.getSingleNode(doc.FirstChild, "/VoiceMgr/voices/voice[@id=\"" + VoiceID + "\"]");

            return retNode;
        }

        /// <summary>
        /// Text of the name child of whatever voice GetVoiceNodeByAlias resolves, fallbacks
        /// included; "" if no voice is found.
        /// </summary>
        public static string GetVoiceNameByAlias(XmlDocument doc, string Alias, string language, string country, string loc_language, string loc_country)
        {
            string result = "";

            if (doc != null)
            {
                XmlNode voice = GetVoiceNodeByAlias(doc, Alias, language, country, loc_language, loc_country);
                if (voice != null)
                    result = XMLUtils.getChildNodeText(voice, "name", XMLUtils.TextElems.AsIs);
            }

            return result;
        }

        /// <summary>
        /// Replies start as a success, with result "1" and empty data and error elements;
        /// markXMLAsError later turns one into a failure.
        /// </summary>
        public static XmlDocument getResultSkeleton()
        {
            XmlDocument ret = new XmlDocument();
            XmlNode node = XMLUtils.addRootNode(ret, "VoicePanel");
            XMLUtils.addTextNode(ret, node, "result", "1");
            XMLUtils.addNode(ret, node, "data");
            XMLUtils.addNode(ret, node, "error");

            return ret;
        }

        /// <summary>
        /// Sets result to "0" and adds a code element carrying ErrCode under error. Because root is
        /// taken as doc's first child, doc is expected to be one built by getResultSkeleton.
        /// </summary>
        public static void markXMLAsError(XmlDocument doc, string ErrCode)
        {
            XmlNode root = doc.FirstChild;
            XmlNode node;

            node = XMLUtils.ensureNodeExists(doc, root, "/VoicePanel/result");
            XMLUtils.setNodeText(doc, node, "0");

            node = XMLUtils.ensureNodeExists(doc, root, "/VoicePanel/error");
            XMLUtils.addTextNode(doc, node, "code", ErrCode);
        }

        /// <summary>
        /// True only when the string parses and /VoicePanel/result has the text "1"; an unparsable
        /// string, a missing node or any other text gives false.
        /// </summary>
        public static bool getVPResult(string XML)
        {
            bool result = false;
            XmlDocument doc = XMLUtils.getXMLFromString(XML);
            XmlNode node, root;
            if (doc != null)
            {
                root = XMLUtils.getRootElement(doc);
                if (root != null)
                {
                    node = XMLUtils.getSingleNode(root, "/VoicePanel/result");
                    if (node != null)
                        result = (XMLUtils.getNodeText(node, XMLUtils.TextElems.AsTextNode) == "1");
                }
            }
            return result;
        }

        /// <summary>
        /// Children depend on command. say and say_queue carry output, scan, language, pitch,
        /// speed, volume, voice and text, in that order. The pitch, speed and volume commands carry
        /// only their one value. Other commands, such as connect or stop, carry only the command
        /// element.
        /// </summary>
        public static string makeVPRequest(string command, string outputFile, bool scan, int pitch, int speed, int volume, string language, string voice, string text)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode request = XMLUtils.addRootNode(doc, "VPRequest");
            XMLUtils.addTextNode(doc, request, "command", command);

            bool bSay = (command == VoiceCommon.VP_Cmd_Say) || (command == VoiceCommon.VP_Cmd_Say_Queue);

            if (bSay)
            {
                XMLUtils.addTextNode(doc, request, "output", outputFile);
                XMLUtils.addTextNode(doc, request, "scan", scan ? "1" : "0");
                XMLUtils.addTextNode(doc, request, "language", language);
            }

            // Each of the three values is passed through Common.Normalize with its VoiceParams
            // minimum and maximum before being written as text.
            if (bSay || (command == VoiceCommon.VP_Cmd_Pitch))
                XMLUtils.addTextNode(doc, request, "pitch", Common.Normalize(pitch, VoiceParams.MIN_PITCH, VoiceParams.MAX_PITCH).ToString());

            if (bSay || (command == VoiceCommon.VP_Cmd_Speed))
                XMLUtils.addTextNode(doc, request, "speed", Common.Normalize(speed, VoiceParams.MIN_SPEED, VoiceParams.MAX_SPEED).ToString());

            if (bSay || (command == VoiceCommon.VP_Cmd_Volume))
                XMLUtils.addTextNode(doc, request, "volume", Common.Normalize(volume, VoiceParams.MIN_VOLUME, VoiceParams.MAX_VOLUME).ToString());

            if (bSay)
            {
                XMLUtils.addTextNode(doc, request, "voice", voice);
                // Spoken text is stored as a CDATA section, after RemoveXMLInvalidChars has
                // removed characters that XML does not allow.
                XMLUtils.addCDataNode(doc, request, "text", XMLUtils.RemoveXMLInvalidChars(text));
            }

            return doc.OuterXml;
        }
    }
}
