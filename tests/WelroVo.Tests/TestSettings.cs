// WinForms controls, the licence dialog and process-wide settings (registry words, the log) are
// shared by the whole test process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
