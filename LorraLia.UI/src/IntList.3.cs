/// <summary>
/// Growable int list: the array starts at 16 slots and is copied into a larger one when full;
/// ToArray returns a copy cut to Count.
/// </summary>
internal sealed class IntList {
		private int[] items;
		private int count;

		public int Count {
			get {
				return this.count;
			}
		}

		public int this[int index] {
			get {
				return this.items[index];
			}
		}

		public IntList() {
			this.items = new int[16];
		}
		public int Add(int value) {
			if (this.count == this.items.Length) {
				// Full, so capacity doubles, e.g. 16 to 32.
				int[] array = new int[this.count * 2];
				System.Array.Copy(this.items, 0, array, 0, this.count);
				this.items = array;
			}
			this.items[this.count] = value;
			// Returns the index the value was stored at.
			return this.count++;
		}
		public int[] ToArray() {
			int[] array = new int[this.count];
			System.Array.Copy(this.items, 0, array, 0, this.count);
			return array;
		}
	}
