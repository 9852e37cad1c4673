/*
 * Holds a calendar date as a day, a month and a year counted from 2006, and converts it to and
 * from a 16-bit packed form. The packed form puts the day in bits 11–15, the month in bits 7–10
 * and the year offset in bits 0–6. It also formats the date in day-first and month-first orders
 * and gives a rough count of days up to the current date.
 */
using System;

namespace BRIROVEL {
	public class KeyDate: iKeyDate {

		private const short baseyear = 2006;

		private byte _Day;
		private byte _Month;
		private ushort _Year;

		public KeyDate() {}

		public byte _day() { return day;}
		public byte _month() { return month;}
		public ushort _year() { return year;}
		public string _dmy() { return dmy;}
		public string _ddmmyyyy() { return ddmmyyyy;}
		public string _mdy() { return mdy;}
		public string _mmddyyyy() { return mmddyyyy;}

		public  KeyDate(uint data) {
			// Unpacks that layout; for example 31108 gives day 15, month 3 and offset 4, which is
			// the year 2010.
			_Day = (byte) ((data & 0xf800) >>11);
			_Month = (byte) ((data & 0x0780) >>7);
			_Year = (ushort) ( data & 0x7f);

			// Rejects values with any bit above 15 set, and any day above 31 or month above 12.
			if(((data & 0xffff0000) > 0) || (_Day > 31) || (_Month > 12))
				throw(new Exception ("Invalid Date"));
		}
		public KeyDate(byte xday, byte xmonth, ushort xyear) {
			_Day = xday;
			_Month = xmonth;
			_Year = xyear;
		}
		public byte day { get { return _Day; } }
		public byte month { get { return _Month; } }
		public ushort year { get { return (ushort)(_Year + baseyear); } }
		public string dmy { get { 
				return _Day + "/" + _Month + "/" + (_Year + baseyear);
			} 
		}
		public string ddmmyyyy { get { 
				return _Day.ToString("D2") + "/" + _Month.ToString("D2") + "/" 
						+ (_Year + baseyear).ToString("D4");
			} 
		}
		public string mdy { get { 
				return _Month + "/" + _Day + "/" + (_Year + baseyear);
			} 
		}
		public string mmddyyyy { get { 
				return _Month.ToString("D2") + "/" + _Day.ToString("D2") + "/" 
						+ (_Year + baseyear).ToString("D4");
			} 
		}
		public int DaysSinceToday {
			get {
				int day,mon,year,retday;

				System.DateTime dt = System.DateTime.Now;

				day = dt.Day - _Day;
				mon = dt.Month - _Month;
				year = dt.Year - (_Year + baseyear);
				// This approximates with 30-day months and 365-day years; from 1/1/2010 to
				// 15/3/2011 it gives 14 + 2*30 + 365 = 439.
				retday = day + mon * 30 + year * 365;

				return retday;
			}
		}
		public static KeyDate Now {
			get {
				byte d,m;
				ushort y;

				System.DateTime dt = System.DateTime.Now;
				d = (byte)dt.Day;
				m = (byte)dt.Month;
				// Stores years since 2006, to match the packed field.
				y = (ushort)(dt.Year - baseyear);

				if(y < 0)
					throw(new Exception ("Invalid Date"));

				return new KeyDate(d,m,(ushort)y);
			}
		}
		public ushort xvalue {
			get {
				// Reverses the unpacking constructor; day 15, month 3 and offset 4 pack to 31108.
				ushort data = (ushort)((_Day << 11) |(_Month << 7)|_Year);
				return data;
			}
		}
	}
}
