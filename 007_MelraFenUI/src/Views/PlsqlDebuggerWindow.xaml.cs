/*
 * Runs PL/SQL text from the code box through the debugger service on the window's session and
 * shows the execution log, DBMS output and, on failure, the error stack and backtrace. The other
 * buttons rewrite the code box in place, either with instrumented code or with debug output
 * inserted at chosen lines.
 */
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Services;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace MelraFen.UI.Views;
public partial class PlsqlDebuggerWindow : Window
{
 private readonly IPlsqlDebuggerService _svc; private readonly IOracleSession _session;
 public PlsqlDebuggerWindow(IPlsqlDebuggerService svc, IOracleSession session){InitializeComponent();_svc=svc;_session=session;}
 private async void RunDebug_Click(object s,RoutedEventArgs e){
  if(string.IsNullOrWhiteSpace(CodeBox.Text))return;StatusText.Text="실행 중...";
  try{var r=await _svc.RunWithDebugAsync(CodeBox.Text,_session);
   LogList.ItemsSource=r.ExecutionLog;OutputBox.Text=r.DbmsOutput;
   // A failed run appends the stack and backtrace below the output already shown and returns
   // before the success status is set.
   if(!r.Success){OutputBox.Text+="\n[오류 스택]\n"+r.ErrorStack+"\n[역추적]\n"+r.ErrorBacktrace;StatusText.Text="실행 실패 — 오류 스택 확인";return;}
   StatusText.Text=$"실행 완료 — 로그 {r.ExecutionLog.Count}줄"; }catch(Exception ex){StatusText.Text="오류: "+ex.Message;}
 }
 private void Instrument_Click(object s,RoutedEventArgs e){ if(string.IsNullOrWhiteSpace(CodeBox.Text))return;CodeBox.Text=_svc.GenerateInstrumentedCode(CodeBox.Text,"ANONYMOUS");}
 private void InsertBreakpoints_Click(object s,RoutedEventArgs e){ var nums=BreakpointBox.Text.Split(',',StringSplitOptions.RemoveEmptyEntries).Select(x=>int.TryParse(x.Trim(),out var n)?n:0).Where(n=>n>0).ToList();
  if(!nums.Any()){StatusText.Text="브레이크포인트 라인을 입력하세요.";return;} CodeBox.Text=_svc.InsertDebugOutput(CodeBox.Text,nums); }
 private void Clear_Click(object s,RoutedEventArgs e){OutputBox.Clear();LogList.ItemsSource=null;}
}
