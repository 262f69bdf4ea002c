/*
 * Orders file names the way a person reads them, comparing a slice of a string given by a start
 * and a length. Letters are compared ignoring ASCII case, and each run of digits is compared as
 * one number. CompareTo walks both slices in step. When one slice runs out, the one with the
 * shorter leftover sorts first, and the full slice lengths break any remaining tie.
 */
using System;

namespace light
{
	internal class FileNameComparer : IComparable, IDisposable
	{
		private string	name_;
		/// <summary>
		/// Together with namelen_, this marks the compared slice, name_[namestart_ .. namestart_ +
		/// namelen_), which is also exactly what ToString returns.
		/// </summary>
		private int	namestart_;
		private int	namelen_;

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
			namelen_ = (n == null) ? nstart : (n.Length - nstart);
		}
		public FileNameComparer(string n)
		{
			name_ = n;
			namestart_ = 0;
			namelen_ = (n == null) ? 0 : n.Length;
		}

		private static bool IsAlpha(int c)
		{
			return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
		}
		private static bool IsUpperAlpha(int c)
		{
			return c >= 'A' && c <= 'Z';
		}
		private static bool IsDigit(int c)
		{
			return c >= '0' && c <= '9';
		}

		/// <summary>
		/// Returns a negative, zero or positive number; o is cast without a check, so anything but
		/// a FileNameComparer throws.
		/// </summary>
		public virtual int CompareTo(Object o)
		{
			FileNameComparer other = (FileNameComparer)o;
			string	mine=name_;
			int	pos=namestart_;
			int	end=namelen_ + pos;
			string	theirs=other.name_;
			int	opos=other.namestart_;
			int	oend=other.namelen_ + opos;
			int	ch, och, diff;

			while(pos < end && opos < oend)
			{
				ch=mine[pos++];
				och=theirs[opos++];

				if(IsAlpha(ch) && IsAlpha(och))
				{
					if(IsUpperAlpha(ch)) ch += 'a'-'A';
					if(IsUpperAlpha(och)) och += 'a'-'A';
					diff=ch-och;
					if(diff != 0) return diff;
					continue;
				}

				// Both sides read their whole digit run and compare the values, so "file9" sorts
				// before "file10" because 9 < 10, where a plain character compare would put '1'
				// first.
				if(IsDigit(ch) && IsDigit(och))
				{
					long	num=ch-'0';
					long	onum=och-'0';

					while(pos < end)
					{
						ch=mine[pos++];
						if(!IsDigit(ch))
						{
							// Step back so the non-digit just read is compared on the next loop
							// pass.
							--pos;
							break;
						}
						num=num*10 + (ch-'0');
					}
					while(opos < oend)
					{
						och=theirs[opos++];
						if(!IsDigit(och))
						{
							--opos;
							break;
						}
						onum=onum*10 + (och-'0');
					}
					if(num < onum) return -1;
					if(num > onum) return 1;
					continue;
				}

				// For mixed or non-letter pairs, any ASCII letter is lowercased and the character
				// codes decide, so a letter against a digit orders by code.
				if(IsUpperAlpha(ch)) ch += 'a'-'A';
				if(IsUpperAlpha(och)) och += 'a'-'A';
				diff=ch-och;
				if(diff != 0) return diff;
			}
			diff=(end-pos) - (oend-opos);
			if(diff != 0) return diff;
			// Reached only when every run matched: "007" and "7" give equal numbers and no
			// leftover, so 3 - 1 = 2 puts the longer slice after.
			return namelen_ - other.namelen_;
		}

		public override string ToString()
		{
			if(name_==null)
				return null;
			return name_.Substring(namestart_, namelen_);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
		public void Dispose()
		{
			// This calls the above function with disposing=true,
			// meaning do the full clean up .. 
			//
			Dispose(true);

			// Tell the garbage collector that the finalizer need not run.
			System.GC.SuppressFinalize(this);
		}
	}
}
