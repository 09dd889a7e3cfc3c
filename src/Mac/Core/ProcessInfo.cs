/*
 * Runs ps once and turns its fixed-width text output into serializable ProcessInfo records. Load
 * works out each column's offset and width from where the header names sit. It then cuts every
 * later line at those positions and parses the pieces by column index. Failures are logged, not
 * thrown: a bad line is dropped, and a failed ps run returns what was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Foundation;
using BelvoVik.Tac.ClientServices.Core;

using DataContract = System.Runtime.Serialization.DataContractAttribute;
using DataMember = System.Runtime.Serialization.DataMemberAttribute;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
	[DataContract]
	public class ProcessInfo
	{
		/// <summary>
		/// Only these private fields are serialized, so a data-contract serializer writes field
		/// names such as _pid as keys.
		/// </summary>
		[DataMember]
		private string _path;

		[DataMember]
		private uint _pid;

		[DataMember]
		private uint _ppid;

		[DataMember]
		private uint _uid;

		[DataMember]
		private string _user;

		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}

		public string User
		{
			get { return _user; }
			set { _user = value; }
		}

		public uint Pid
		{
			get { return _pid; }
			set { _pid = value; }
		}

		public uint ParentId
		{
			get { return _ppid; }
			set { _ppid = value; }
		}

		public uint Uid
		{
			get { return _uid; }
			set { _uid = value; }
		}
		public ProcessInfo()
		{
		}

		public static List<ProcessInfo> Load()
		{
			List<ProcessInfo> result = new List<ProcessInfo>();

			try
			{
				using (NSPipe outPipe = new NSPipe())
				using (NSPipe errorPipe = new NSPipe())
				using (NSTask task = new NSTask())
				{
					task.LaunchPath = "/bin/ps";
					// The -o list fixes the five columns in the order the switch below expects.
					task.Arguments = new string[]
					{
						"-ax",
						"-o", "pid,ppid,uid,user,comm"
					};
					task.StandardOutput = outPipe;
					task.StandardError = errorPipe;
					task.Launch();

					// Reading to end of file before waiting keeps ps from stalling on a full pipe.
					NSData outData = outPipe.ReadHandle.ReadDataToEndOfFile();
					task.WaitUntilExit();
					task.Terminate();

					string outString = outData.ToString();

					string line = null;
					int lineCount = -1;
					List<ColumnInfo> columnInfoList = new List<ColumnInfo>();

					using (StringReader reader = new StringReader(outString))
					{
						while ((line = reader.ReadLine()) != null)
						{
							lineCount++;

							if (string.IsNullOrEmpty(line)) continue;

							if (lineCount > 0)
							{
								// Process values.

								try
								{
									string piece;
									ProcessInfo processInfo = new ProcessInfo();
									foreach (var info in columnInfoList)
									{
										// The last column is taken to the end of the line, so a
										// command path containing spaces stays whole.
										if (info.IsLast)
										{
											piece = line.Substring(info.Offset);
										}
										else
										{
											piece = line.Substring(info.Offset, info.Length);
										}

										piece = piece.Trim();

										if (string.IsNullOrEmpty(piece)) continue;

										// Index is the column's position in the header, matching
										// pid, ppid, uid, user, comm as passed to ps.
										switch (info.Index)
										{
											case 0://PID
												processInfo.Pid = uint.Parse(piece);
												break;
											case 1://PPID
												processInfo.ParentId = uint.Parse(piece);
												break;
											case 2://UID
												processInfo.Uid = uint.Parse(piece);
												break;
											case 3://User
												processInfo.User = piece;
												break;
											case 4://Command
												processInfo.Path = piece;
												break;
										}
									}
									result.Add(processInfo);
								}
								catch (Exception ex)
								{
									// A line shorter than a column span makes Substring throw, and
									// a non-numeric piece makes uint.Parse throw; either way the
									// line is logged and dropped.
									Tracer.DumpExceptionWithCallerInfo("Unable to parse line: \"" + line + "\".", ex);
								}
								continue;
							}

							// Dump column info.

							int index = 0;
							string name = string.Empty;
							int spacesCount = 0;

							// Make sure that there is a trailing space.
							line += " ";

							ColumnInfo prevColumn = null;
							int firstSpaceAfter = -1;
							bool rightAlign = false;

							// Each run of letters or digits is a column name, and its last
							// character closes a column whose length counts the characters after
							// the previous name's separator through this one. For "  PID  PPID"
							// this gives PID offset 0, length 5 and PPID offset 6, length 5. The
							// appended space lets the final name be closed too.
							for (int i = 0; i < line.Length; i++)
							{
								char ch = line[i];
								char nextCh = '\0';

								if (i < line.Length - 1)
								{
									nextCh = line[i + 1];
								}

								// Collect column name.
								if (char.IsLetterOrDigit(ch))
								{
									name += ch;
								}
								else
								{
									firstSpaceAfter = i;
								}

								// Increase spaces count.
								spacesCount++;

								// Last letter of current column.
								if (char.IsLetterOrDigit(ch) && nextCh != '\0' && char.IsLetterOrDigit(nextCh) == false)
								{
									// Update offset of the next column.
									if (prevColumn != null && prevColumn.RightAlign == false && firstSpaceAfter > 0)
									{
										// A column flagged not right-aligned is widened to reach
										// the space just before the current name, so values such
										// as user names that run past their header stay whole; the
										// new column's offset then lands on the current name's
										// first character.
										prevColumn.Length = firstSpaceAfter - prevColumn.Offset;
									}

									ColumnInfo info = new ColumnInfo();
									info.Index = index;
									info.Length = spacesCount;
									info.Name = name;
									info.Offset = prevColumn != null ? prevColumn.Offset + prevColumn.Length + 1 : 0;
									// The flag is inverted from rightAlign: a column whose name
									// began exactly one space after the previous name, as USER
									// after UID, is marked not right-aligned.
									info.RightAlign = rightAlign == false;

									if (i < line.Length - 2 && char.IsLetterOrDigit(line[i + 2]))
									{
										// Next column is right aligned.
										rightAlign = true;
									}
									else
									{
										// Next column is left aligned.
										rightAlign = false;
									}

									columnInfoList.Add(info);
									prevColumn = info;

									// Reset state.
									name = string.Empty;
									spacesCount = 0;
									index++;
									firstSpaceAfter = 0;
									i++;
								}
							}

							if (columnInfoList.Count > 0)
							{
								columnInfoList[columnInfoList.Count - 1].IsLast = true;
							}
						} // End while.
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.DumpExceptionWithCallerInfo("Error durung 'PS' execute.", ex);
			}

			return result;
		}

		class ColumnInfo
		{
			public int Length;
			public int Offset;
			public bool RightAlign;
			public string Name;
			public int Index;
			public bool IsLast;
		}
	}
}
