/*
 * Orders file names in natural order, letters ignoring case and runs of digits by numeric value,
 * over a slice of a string given by a start offset and length. CompareTo walks both slices one
 * character at a time and returns at the first difference. If the slices never differ, it decides
 * by the characters left over and then by slice length. ToString returns the same slice.
 */
using System;
using System.Windows.Forms;

namespace light {
class FileNameComparer : IComparable, IDisposable
{
	public FileNameComparer(string n, int nstart, int nlen)
	{
		name_ = n;
		namestart_ = nstart;
		namelen_ = nlen;
	}

	public FileNameComparer(string n, int nstart)
	{
		name_ = n;
		namestart_ = nstart;
		namelen_ = (n == null) ? nstart : n.Length - nstart;
	
	}

	public FileNameComparer(string n)
	{
		name_ = n;
		namestart_ = 0;
		namelen_ = (n == null) ? 0 : n.Length;
	
	}
	/*
	* collator
	*/
	public virtual int CompareTo(object o)
	{
		string s1 = name_;
		int offset1 = namestart_;
		int len1 = namelen_;
		FileNameComparer o2 = (FileNameComparer) o;
		string s2 = o2.name_;
		int offset2 = o2.namestart_;
		int len2 = o2.namelen_;

		// end1 and end2 are exclusive bounds, so the loop stops at the first slice that runs out.
		int end1 = len1 + offset1;
		int end2 = len2 + offset2;

		while (offset1 < end1) {
			int c1;
			int c2;

			if (offset2 >= end2)
				break;

			c1 = s1[offset1++];
			c2 = s2[offset2++];

			// Two letters compare with ASCII upper case folded to lower, so "File" and "file" tie.
			if ((c1 >= 'A' && c1 <= 'Z' ) ||
				(c1 >= 'a' && c1 <= 'z')) {
				if ((c2 >= 'A' && c2 <= 'Z' ) ||
					(c2 >= 'a' && c2 <= 'z')) {
					
					if ((c1 >= 'A') && (c1 <= 'Z'))
						c1 += 'a' - 'A';

					if ((c2 >= 'A') && (c2 <= 'Z'))
						c2 += 'a' - 'A';

					int diff = (c1 - c2);
					if (diff != 0)
						return
							diff;
				
					continue;
				}
			}

			// Two digits start a number: each side reads its whole digit run and steps back over
			// the first non-digit, so "file9" sorts before "file10" because 9 is less than 10.
			if ((c1 >= '0') && (c1 <= '9')) {
				if ((c2 >= '0') && (c2 <= '9')) {
					long lc1 = c1 - '0';
					while (offset1 <  end1) {
						c1 = s1[offset1++];
						if ((c1 < '0') || (c1 > '9')) {
							offset1--;

							break;
						}

						lc1 = lc1 * 10 + (c1 - '0');
					}

					long lc2 = c2 - '0';
					while (offset2 < end2) {
						c2 = s2[offset2++];
						if ((c2 < '0') || (c2 > '9')) {
							offset2--;

							break;
						}

						lc2 = lc2 * 10 + (c2 - '0');
					}
					
					long d = lc1 - lc2;
					if (d < 0) {
						return
							- 1;
					}

					if (d > 0) {
						return
							+ 1;
					}

					continue;

				}
			}

			if ((c1 >= 'A') && (c1 <= 'Z'))
				c1 += 'a' - 'A';

			if ((c2 >= 'A') && (c2 <= 'Z'))
				c2 += 'a' - 'A';

			int tc = (c1 - c2);
			if (tc != 0)
				return
					tc;
		}
	
		// This is reached when one slice ran out. The one with characters still left sorts later.
		int rest = (end1 - offset1) - (end2 - offset2);
		if (rest != 0)
			return
				rest;

		// Equal numbers written differently still give an order: "a01" against "a1" compares 1
		// with 1, leaves no rest, and returns 3 - 2 = 1.
		return
			len1 - len2;
	}

	public override string ToString()
	{
		return 
			(name_ != null) ? name_.Substring(namestart_, namelen_) : null;
	}

	private string name_;
	private int namestart_;
	private int namelen_;

	protected virtual void Dispose(Boolean disposing) {
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

}

}
