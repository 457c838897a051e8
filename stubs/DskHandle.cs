// Stand-in for JADE's DskHandle: the handle of the JADE event that the host passes to ThreadJump.
public struct DskHandle
{
}
