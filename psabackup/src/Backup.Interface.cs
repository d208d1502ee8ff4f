/*
 * Contract for a unit of work that compresses through a PSAZipper and reports into an ITask.
 */
using System;

namespace psabackup {
	internal interface ICompressTask {
		void doCompress( psaobsolete.PSAZipper zipper, ITask task );
		String Description { get; }
	}
}
