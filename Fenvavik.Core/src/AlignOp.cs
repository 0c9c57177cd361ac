/*
 * Declares four step kinds for aligning sequences: match, substitute, delete, insert.
 */
namespace Fenvavik.Core;

public enum AlignOp { Match, Substitute, Delete, Insert }
