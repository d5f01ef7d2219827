// Stand-in for the EventServer's COM library (Interop.EventServerLib), which is not here.
// ScheduleEditorClass keeps one schedule in memory as event XML:
//   <ScheduleList EtoE="0"><Event EventId=".." Kind="Play|Record|Transfer|Delete|Switch" Layer="0"
//     State="Idle|Cued|Playing|Recording|Stopped|Done" .../>...</ScheduleList>
// and the changes since the last GetXmlChanges as <Changes><Change Type=".." EventId=".."/></Changes>.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Interop.EventServerLib
{
	public interface IScheduleEditor
	{
		string GetListXml();
		string CreateEventFromXml(string xml, string afterEventId);
		string GetEventXml(string eventId);
		string GetXmlChanges(int maxCount, ref int count);
		void ClearAllEvents();
		string InsertPlayEvent(string uri, int layer, string afterEventId, object eventType, object startDate, object startTimecode, object markIn, int absoluteMarkIn, object tcDuration);
		void SetAlternateEvent(string eventId, string altUri, object altMarkIn, int isMarkInAbsolute);
		string InsertRecordEvent(string uri, object tcDuration, string afterEventId, object eventType, object date, object timecode);
		string InsertTransferEvent(string sourceUri, string destUri, string afterEventId, object eventType, object date, object timecode);
		string InsertDeleteEvent(string uri, string afterEventId, object eventType, object date, object timecode);
		void RemoveEvent(string eventId);
		void MoveEvent(string eventId, int destLayer, string afterEventId);
		object GetEventProperty(string eventId, string propertyQuery);
		void SetEventProperty(string eventId, string propertySpec, object property);
		void UpdateEventFromXml(string eventId, string xml, string afterEventId);
		void Take(string eventId, object date, object timecode);
		void Stop(string eventId);
		void SetEventStartTimecode(string eventId, int absolute, object date, object timecode);
		void TestCall();
		void Cue(string eventId);
		void Switch(int bEtoE);
		string InsertSwitchEvent(object startDate, object startTimecode, int bEtoE);
	}

	public class ScheduleEditorClass : IScheduleEditor
	{
		readonly XmlDocument m_doc = new XmlDocument();
		readonly XmlElement m_list;
		readonly List<string> m_changes = new List<string>();

		public ScheduleEditorClass()
		{
			m_list = (XmlElement)m_doc.AppendChild(m_doc.CreateElement("ScheduleList"));
			m_list.SetAttribute("EtoE", "0");
		}

		XmlElement Find(string eventId)
		{
			foreach (XmlElement e in m_list.ChildNodes)
				if (e.GetAttribute("EventId") == eventId)
					return e;
			throw new ArgumentException("No event " + eventId);
		}

		void Changed(string type, string eventId)
		{
			m_changes.Add(String.Format("<Change Type=\"{0}\" EventId=\"{1}\" />", type, eventId));
		}

		/// <summary>Puts the event after the given one, or last when afterEventId is empty.</summary>
		void Place(XmlElement e, string afterEventId)
		{
			if (e.ParentNode != null)
				m_list.RemoveChild(e);
			if (String.IsNullOrEmpty(afterEventId))
				m_list.AppendChild(e);
			else
				m_list.InsertAfter(e, Find(afterEventId));
		}

		static void Set(XmlElement e, string name, object value)
		{
			if (value != null && Convert.ToString(value).Length > 0)
				e.SetAttribute(name, Convert.ToString(value));
		}

		string Insert(string kind, int layer, string afterEventId, object eventType, object date, object timecode, params object[] attributes)
		{
			lock (m_doc)
			{
				XmlElement e = m_doc.CreateElement("Event");
				string id = Guid.NewGuid().ToString();
				e.SetAttribute("EventId", id);
				e.SetAttribute("Kind", kind);
				e.SetAttribute("Layer", layer.ToString());
				e.SetAttribute("State", "Idle");
				Set(e, "EventType", eventType);
				Set(e, "StartDate", date);
				Set(e, "StartTimecode", timecode);
				for (int i = 0; i + 1 < attributes.Length; i += 2)
					Set(e, (string)attributes[i], attributes[i + 1]);
				Place(e, afterEventId);
				Changed("Inserted", id);
				return id;
			}
		}

		public string GetListXml()
		{
			lock (m_doc)
				return m_list.OuterXml;
		}

		public string GetEventXml(string eventId)
		{
			lock (m_doc)
				return Find(eventId).OuterXml;
		}

		public string GetXmlChanges(int maxCount, ref int count)
		{
			lock (m_doc)
			{
				int n = Math.Min(maxCount, m_changes.Count);
				string xml = "<Changes>" + String.Concat(m_changes.GetRange(0, n).ToArray()) + "</Changes>";
				m_changes.RemoveRange(0, n);
				count = n;
				return xml;
			}
		}

		public string CreateEventFromXml(string xml, string afterEventId)
		{
			lock (m_doc)
			{
				XmlDocument d = new XmlDocument();
				d.LoadXml(xml);
				XmlElement e = (XmlElement)m_doc.ImportNode(d.DocumentElement, true);
				string id = Guid.NewGuid().ToString();
				e.SetAttribute("EventId", id);
				if (!e.HasAttribute("State"))
					e.SetAttribute("State", "Idle");
				Place(e, afterEventId);
				Changed("Inserted", id);
				return id;
			}
		}

		public void UpdateEventFromXml(string eventId, string xml, string afterEventId)
		{
			lock (m_doc)
			{
				XmlElement e = Find(eventId);
				XmlDocument d = new XmlDocument();
				d.LoadXml(xml);
				foreach (XmlAttribute a in d.DocumentElement.Attributes)
					if (a.Name != "EventId")
						e.SetAttribute(a.Name, a.Value);
				Place(e, afterEventId);
				Changed("Updated", eventId);
			}
		}

		public void ClearAllEvents()
		{
			lock (m_doc)
			{
				m_list.RemoveAll();
				m_list.SetAttribute("EtoE", "0");
				Changed("Cleared", "");
			}
		}

		public string InsertPlayEvent(string uri, int layer, string afterEventId, object eventType, object startDate, object startTimecode, object markIn, int absoluteMarkIn, object tcDuration)
		{
			return Insert("Play", layer, afterEventId, eventType, startDate, startTimecode, "Uri", uri, "MarkIn", markIn, "AbsoluteMarkIn", absoluteMarkIn, "Duration", tcDuration);
		}

		public string InsertRecordEvent(string uri, object tcDuration, string afterEventId, object eventType, object date, object timecode)
		{
			return Insert("Record", 0, afterEventId, eventType, date, timecode, "Uri", uri, "Duration", tcDuration);
		}

		public string InsertTransferEvent(string sourceUri, string destUri, string afterEventId, object eventType, object date, object timecode)
		{
			return Insert("Transfer", 0, afterEventId, eventType, date, timecode, "Uri", sourceUri, "DestUri", destUri);
		}

		public string InsertDeleteEvent(string uri, string afterEventId, object eventType, object date, object timecode)
		{
			return Insert("Delete", 0, afterEventId, eventType, date, timecode, "Uri", uri);
		}

		public string InsertSwitchEvent(object startDate, object startTimecode, int bEtoE)
		{
			return Insert("Switch", 0, "", null, startDate, startTimecode, "EtoE", bEtoE);
		}

		public void SetAlternateEvent(string eventId, string altUri, object altMarkIn, int isMarkInAbsolute)
		{
			SetEventProperty(eventId, "AltUri", altUri);
			SetEventProperty(eventId, "AltMarkIn", altMarkIn);
			SetEventProperty(eventId, "AltAbsoluteMarkIn", isMarkInAbsolute);
		}

		public void RemoveEvent(string eventId)
		{
			lock (m_doc)
			{
				m_list.RemoveChild(Find(eventId));
				Changed("Removed", eventId);
			}
		}

		public void MoveEvent(string eventId, int destLayer, string afterEventId)
		{
			lock (m_doc)
			{
				XmlElement e = Find(eventId);
				e.SetAttribute("Layer", destLayer.ToString());
				Place(e, afterEventId);
				Changed("Moved", eventId);
			}
		}

		public object GetEventProperty(string eventId, string propertyQuery)
		{
			lock (m_doc)
			{
				XmlElement e = Find(eventId);
				if (!e.HasAttribute(propertyQuery))
					throw new ArgumentException("Event has no property " + propertyQuery);
				return e.GetAttribute(propertyQuery);
			}
		}

		public void SetEventProperty(string eventId, string propertySpec, object property)
		{
			lock (m_doc)
			{
				Find(eventId).SetAttribute(propertySpec, Convert.ToString(property));
				Changed("Updated", eventId);
			}
		}

		public void SetEventStartTimecode(string eventId, int absolute, object date, object timecode)
		{
			lock (m_doc)
			{
				XmlElement e = Find(eventId);
				Set(e, "StartDate", date);
				Set(e, "StartTimecode", timecode);
				e.SetAttribute("AbsoluteStart", absolute.ToString());
				Changed("Updated", eventId);
			}
		}

		void SetState(string eventId, string state)
		{
			lock (m_doc)
			{
				Find(eventId).SetAttribute("State", state);
				Changed(state, eventId);
			}
		}

		/// <summary>Starts the event now; the event it replaces on its layer is done.</summary>
		public void Take(string eventId, object date, object timecode)
		{
			lock (m_doc)
			{
				XmlElement e = Find(eventId);
				foreach (XmlElement other in m_list.ChildNodes)
					if (other != e && other.GetAttribute("Layer") == e.GetAttribute("Layer") && (other.GetAttribute("State") == "Playing" || other.GetAttribute("State") == "Recording"))
						other.SetAttribute("State", "Done");
				Set(e, "StartDate", date);
				Set(e, "StartTimecode", timecode);
				string kind = e.GetAttribute("Kind");
				if (kind == "Switch")
					m_list.SetAttribute("EtoE", e.GetAttribute("EtoE"));
				SetState(eventId, kind == "Record" ? "Recording" : kind == "Play" ? "Playing" : "Done");
			}
		}

		public void Stop(string eventId)
		{
			SetState(eventId, "Stopped");
		}

		public void Cue(string eventId)
		{
			SetState(eventId, "Cued");
		}

		public void Switch(int bEtoE)
		{
			lock (m_doc)
			{
				m_list.SetAttribute("EtoE", bEtoE.ToString());
				Changed("Switched", "");
			}
		}

		public void TestCall()
		{
		}
	}
}
