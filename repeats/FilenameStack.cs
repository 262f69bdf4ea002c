/*
 * Keeps a growable last-in, first-out stack of file name strings in an array, where stacklen_
 * counts the filled slots and pop returns null once the stack is empty.
 */
namespace light
{
class FilenameStack : System.IDisposable
{
	string[] stack_;
	uint stacklen_;
	
	
	public FilenameStack()
	{	
		this.stack_ = new string[8];
		this.stacklen_ = 0;
	}

	
	public void push(string f)
	{
		uint l = this.stacklen_;
		// When the array is full its capacity doubles, for example from 8 to 16.
		if (this.stack_.Length == l)
		System.Array.Resize(ref this.stack_, (int)l * 2);
		this.stack_[l] = f;
		this.stacklen_ = l + 1;
	}
	
	
	public string pop()
	{
		uint l = this.stacklen_;
		if (l == 0)
		return null;
		l--;
		this.stacklen_ = l;
		return this.stack_[l];
	}
	
	
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		this.Cleanup();
	}
	
	
	public void Dispose()
	{
		this.Dispose(true);
		System.GC.SuppressFinalize(this);
	}
	
	
	private void Cleanup()
	{
	}
}
}
