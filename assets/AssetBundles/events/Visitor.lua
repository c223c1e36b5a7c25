-- 呼び鈴: 目印1にむらびとを呼び、カメラで見て、少し待ってからプレイヤーに戻す
return function()
	event:spawn(20, 1, 7)
	coroutine.yield()
	event:looklabel(7)
	coroutine.yield()
	coroutine.yield(0.5)
	event:look()
	coroutine.yield()
end
