-- 祭壇: 投げ込まれた愛用品を納める (交換のデータはイベントデータ 200 にためる)
return function()
	event:exchangeitem(200, 0)
	coroutine.yield()
end
